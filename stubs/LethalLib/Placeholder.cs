// Stand-in for LethalLib.
