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
		public static readonly float[] Claps = { 0.3f, 0.9f };
	}

	/// <summary>
	/// Members are cast to int and compared with currentBehaviourStateIndex, so their order
	/// decides which index each state means.
	/// </summary>
	public enum State
	{
		Stalk,
		Taunt,
		KillTrip,
		KillRush,
		Flee,
		Stunned
	}

	/// <summary>
	/// TauntAllowed matches these names, lower-cased, against the comma-separated config list,
	/// so renaming a member changes which config text enables it.
	/// </summary>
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
