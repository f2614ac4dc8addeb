namespace WaterTD.Game
{
	/// A one-shot's claim on a pooled voice: a sound may steal any voice of a lower rank.
	public enum SoundRank
	{
		/// <summary>
		/// Declaration order sets the rank, so reordering changes which sounds may steal voices.
		/// </summary>
		Shot,
		Flow,
		Ability,
		Interface,
	}
}
