namespace WaterTD.Abilities
{
	/// <summary>The abilities a player can cast.</summary>
	public enum AbilityKind
	{
		/// <summary>
		/// Members take values by position, so inserting one shifts every later value.
		/// </summary>
		Fireball,
		TidalWall,
		Lightning,
		Reverse,
	}
}
