/*
 * Plays short sound effects from a pool of AudioSources on one hidden host that persists across
 * scenes. Clips load from Resources by path into caches that also keep misses, and numbered
 * alternate takes are chosen so that one take doesn't play twice in a row. Play gets the host from
 * Runner; FreeSource then reuses an idle voice, grows the pool up to PoolSize, or steals a
 * lower-ranked voice through VictimIndex, and Claim records rank and start time for later steals.
 * Update ties listener pause to a zero time scale and fades volume when focus is lost.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace WaterTD.Game
{
	/// A pooled one-shot player for sound effects, with take variation and voice stealing.
	public class Sound : MonoBehaviour
	{
		public const int PoolSize = 16;
		private static Sound runner;
		public const int MaxTakes = 9;
		public const float BackgroundFadeSeconds = 0.15f;

		private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
		private static readonly Dictionary<string, AudioClip[]> takes = new Dictionary<string, AudioClip[]>();
		private static readonly Dictionary<string, int> lastTake = new Dictionary<string, int>();
		private static readonly System.Random takeDraw = new System.Random();

		private readonly List<AudioSource> oneShots = new List<AudioSource>();
		private readonly SoundRank[] ranks = new SoundRank[PoolSize];
		private readonly float[] started = new float[PoolSize];

		/// How many pooled voices play right now; zero before the runner exists.
		public static int InUse
		{
			get
			{
				if (runner == null)
					return 0;
				int count = 0;
				foreach (AudioSource p in runner.oneShots)
				{
					if (p != null && p.isPlaying)
						count++;
				}
				return count;
			}
		}

		/// <summary>
		/// PeakInUse rises in Claim, Dropped counts plays refused for want of a voice, and Stolen
		/// counts voices taken from lower ranks; ResetCounters sets all three to zero.
		/// </summary>
		public static int PeakInUse { get; private set; }
		public static int Dropped { get; private set; }
		public static int Stolen { get; private set; }

		public static void ResetCounters()
		{
			PeakInUse = 0;
			Dropped = 0;
			Stolen = 0;
		}

		public static float EffectsVolume =>
			Mathf.Clamp01(GameSettings.Master) * Mathf.Clamp01(GameSettings.Effects);

		public static float MusicVolume =>
			Mathf.Clamp01(GameSettings.Master) * Mathf.Clamp01(GameSettings.Music);

		// When the mixer already carries the settings volume, the source only takes the gain.
		public static float SourceVolume(float gain, float settings, bool mixerCarriesSettings)
		{
			gain = Mathf.Clamp(gain, 0f, 1f);
			if (!mixerCarriesSettings)
				return gain * Mathf.Clamp01(settings);
			return gain;
		}

		public static AudioClip Clip(string path)
		{
			if (clips.TryGetValue(path, out AudioClip clip))
				return clip;
			clip = Resources.Load<AudioClip>("Audio/" + path);
			if (clip == null)
				Debug.LogWarning("Sound: no clip at Resources/Audio/" + path);
			// A failed load is cached as null too, so the warning appears once per path until
			// Forget.
			clips[path] = clip;
			return clip;
		}

		// The clip at path, then path_2, path_3 ... until one is missing or MaxTakes is reached.
		public static AudioClip[] Takes(string path)
		{
			if (takes.TryGetValue(path, out AudioClip[] cached))
				return cached;
			List<AudioClip> found = new List<AudioClip>();
			AudioClip first = Clip(path);
			if (first != null)
			{
				found.Add(first);
				// The search stops at the first gap: with path and path_2 present and path_3
				// missing, path_4 is never tried. A missing base clip caches an empty array.
				for (int n = 2; n <= MaxTakes; n++)
				{
					AudioClip more = Resources.Load<AudioClip>(string.Format("Audio/{0}_{1}", path, n));
					if (more == null)
						break;
					found.Add(more);
				}
			}
			cached = found.ToArray();
			takes[path] = cached;
			return cached;
		}

		public static AudioClip Take(string path)
		{
			AudioClip[] options = Takes(path);
			if (options.Length == 0)
				return null;
			// A path not played before passes last as -1, which NextTake treats as no take to
			// avoid.
			int last = lastTake.TryGetValue(path, out int previous) ? previous : -1;
			int chosen = NextTake(options.Length, last, takeDraw.NextDouble());
			lastTake[path] = chosen;
			return options[chosen];
		}

		// A random take that never repeats the last one when there is a choice.
		public static int NextTake(int count, int last, double roll)
		{
			if (count <= 1)
				return 0;
			// Clamping roll below 1 keeps roll times count under count, so the index stays in
			// range.
			roll = System.Math.Min(System.Math.Max(roll, 0d), 0.999999);
			if (last < 0 || last >= count)
				return (int)(roll * count);
			// Picks among count minus one slots and steps over last. Example: count 4, last 2 and
			// roll 0.7 give pick 2, returned as 3; roll 0.5 gives 1, returned unchanged.
			int pick = (int)(roll * (count - 1));
			if (pick < last)
				return pick;
			return pick + 1;
		}

		public static void Forget()
		{
			clips.Clear();
			takes.Clear();
			lastTake.Clear();
		}

		public static AudioSource Play(AudioResource res, AudioMixerGroup bus = null, float gain = 1f,
			float pitch = 1f, float pan = 0f, float delay = 0f, SoundRank rank = SoundRank.Shot)
		{
			if (res == null || !Application.isPlaying)
				return null;
			Sound host = Runner();
			if (host == null)
				return null;
			AudioSource player = host.FreeSource(rank);
			if (player == null)
			{
				// Only running out of voices counts as dropped; a null resource or a missing host
				// returns null without counting.
				Dropped++;
				return null;
			}
			player.resource = res;
			player.outputAudioMixerGroup = bus ?? AudioBuses.Sfx;
			player.volume = SourceVolume(gain, EffectsVolume, AudioBuses.Available);
			player.pitch = pitch;
			player.panStereo = Mathf.Clamp(pan, -1f, 1f);
			// Pooled sources are reused, so loop and listener-pause settings left by an earlier
			// play are reset on each play.
			player.loop = false;
			player.ignoreListenerPause = false;
			if (delay > 0f)
				player.PlayDelayed(delay);
			else
				player.Play();
			return player;
		}

		// Interface sounds keep playing while the listener is paused.
		public static AudioSource PlayUi(AudioResource res, float gain = 1f, float pitch = 1f)
		{
			AudioSource player = Play(res, AudioBuses.Ui, gain, pitch, 0f, 0f, SoundRank.Interface);
			if (player != null)
				player.ignoreListenerPause = true;
			return player;
		}

		public static Sound Runner()
		{
			if (runner != null || !Application.isPlaying)
				return runner;
			// Removes leftover Sound objects before making a new host so that one runner exists;
			// Update also destroys any Sound that is not the runner.
			foreach (Sound stale in Resources.FindObjectsOfTypeAll<Sound>())
			{
				if (stale != null)
					Destroy(stale.gameObject);
			}
			GameObject host = new GameObject("Sound");
			host.hideFlags = HideFlags.HideInHierarchy;
			DontDestroyOnLoad(host);
			runner = host.AddComponent<Sound>();
			AudioBuses.Load();
			if (FindAnyObjectByType<AudioListener>() == null)
				host.AddComponent<AudioListener>();
			return runner;
		}

		/// The lowest-ranked voice below the incoming rank, the oldest among equals; -1 if none.
		public static int VictimIndex(SoundRank[] playing, float[] startedAt, SoundRank incoming)
		{
			if (playing == null || startedAt == null)
				return -1;
			int victim = -1;
			for (int i = 0; i < playing.Length && i < startedAt.Length; i++)
			{
				// Only voices strictly below the incoming rank qualify; the lowest rank wins and
				// ties go to the earliest start. Example: ranks 1, 0, 0 started at 2, 7, 4, with
				// incoming 1, pick index 2.
				if ((int)playing[i] < (int)incoming
					&& (victim < 0
						|| (int)playing[i] < (int)playing[victim]
						|| playing[i] == playing[victim] && startedAt[i] < startedAt[victim]))
				{
					victim = i;
				}
			}
			return victim;
		}

		private AudioSource FreeSource(SoundRank rank)
		{
			for (int i = 0; i < oneShots.Count; i++)
			{
				if (!oneShots[i].isPlaying)
					return Claim(i, rank);
			}
			if (oneShots.Count < PoolSize)
			{
				GameObject child = new GameObject("OneShot" + oneShots.Count.ToString());
				child.transform.SetParent(transform, false);
				AudioSource grown = child.AddComponent<AudioSource>();
				grown.playOnAwake = false;
				oneShots.Add(grown);
				return Claim(oneShots.Count - 1, rank);
			}
			// Reached only when every pooled voice is playing; if none ranks below the request,
			// Play gets null and counts a drop.
			int slot = VictimIndex(ranks, started, rank);
			if (slot < 0)
				return null;
			Stolen++;
			oneShots[slot].Stop();
			return Claim(slot, rank);
		}

		private AudioSource Claim(int index, SoundRank rank)
		{
			ranks[index] = rank;
			// Unscaled time keeps voice ages correct while the game is paused or slowed.
			started[index] = Time.unscaledTime;
			int inUse = 0;
			foreach (AudioSource p in oneShots)
			{
				if (p != null && p.isPlaying)
					inUse++;
			}
			// The claimed source has not started yet, and a stolen one was just stopped, so one is
			// added to the playing count.
			if (inUse + 1 > PeakInUse)
				PeakInUse = inUse + 1;
			return oneShots[index];
		}

		private void Update()
		{
			if (runner != this)
			{
				Destroy(gameObject);
				return;
			}
			// Listener pause follows a zero time scale, which PlayUi sources ignore.
			AudioListener.pause = Time.timeScale == 0f;
			AudioBuses.Apply();
			float level = ListenerVolume(GameSettings.MuteInBackground, Application.isFocused, Application.isEditor);
			// Moving by unscaled delta over BackgroundFadeSeconds fades between full and silent in
			// 0.15 seconds, even while paused; the volume is written only when it changes.
			float volume = Mathf.MoveTowards(AudioListener.volume, level, Time.unscaledDeltaTime / BackgroundFadeSeconds);
			if (!Mathf.Approximately(volume, AudioListener.volume))
				AudioListener.volume = volume;
		}

		/// Full volume unless muting in the background while unfocused outside the editor.
		public static float ListenerVolume(bool muteInBackground, bool focused, bool editor)
		{
			if (!muteInBackground || focused || editor)
				return 1f;
			return 0f;
		}
	}
}
