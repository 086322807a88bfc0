/*
 * Groups the creature's fixed timing constants with enums that name its behaviour states and the
 * kinds of trick it plays.
 */
namespace TrueTerrorInside;

public partial class PratfallAI : TTIMonsterAI
{
	public static class Sync
	{
		public const float Stab = 0.55f;

		public const float Honk = 0.45f;

		public const float Grab = 0.4f;

		/// <summary>
		/// Unlike the single constants above, this holds two values in one array.
		/// </summary>
		public static readonly float[] Claps = new float[2] { 0.3f, 0.9f };
	}

	public enum State
	{
		Stalk,
		Taunt,
		KillTrip,
		KillRush,
		Flee,
		Stunned
	}

	public enum TauntKind
	{
		None,
		Trip,
		Friend,
		Footsteps,
		Applause,
		Closer,
		Flashlight,
		Balloon,
		Laugh,
		Horn
	}
}
