namespace WaterTD.Game
{
	/// Whether a run lasted long enough to judge and averaged below the slow frame rate.
	public static class SlowRun
	{
		public const float MinSeconds = 30f;
		public const float SlowFps = 20f;

		public static bool IsSlow(float? fps, float seconds)
		{
			// A missing rate is never slow, and runs shorter than MinSeconds are not judged.
			return fps.HasValue && seconds >= MinSeconds && fps.Value < SlowFps;
		}
	}
}
