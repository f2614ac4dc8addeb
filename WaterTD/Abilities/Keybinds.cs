using System;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Fluid;

namespace WaterTD.Abilities
{
	/// <summary>What a bindable key does.  The enum's order is the factory table's order.</summary>
	public enum KeyAction
	{
		CameraUp,
		CameraDown,
		CameraLeft,
		CameraRight,
		Start,
		Ability1,
		Ability2,
		Ability3,
		Ability4,
		Move,
		Sell,
		RemoveReinforce,
		Target,
		/// <summary>
		/// Each action needs a factory key at the same position in Defaults. Count is taken from
		/// this enum, so a missing entry makes Default and Get index past the table.
		/// </summary>
		SpecHand,
	}

	/// <summary>
	/// The user's bindable keys: one literal <see cref="Key"/> per <see cref="KeyAction"/>,
	/// read each frame through <see cref="Pressed(KeyAction)"/> and <see cref="Held(KeyAction)"/>,
	/// and stored in <c>PlayerPrefs</c> by action name.
	/// </summary>
	public static class Keybinds
	{
		/// <summary>One entry per <see cref="KeyAction"/> (<c>Enum.GetValues</c> order).</summary>
		public static readonly int Count = Enum.GetValues(typeof(KeyAction)).Length;

		/// <summary>The PlayerPrefs key stem.</summary>
		public const string KeyPrefix = "watertd.key.";

		/// <summary>The factory keys, in <see cref="KeyAction"/> order.</summary>
		private static readonly Key[] Defaults =
		{
			Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow,       // camera
			Key.Space,                                                       // round control
			Key.Q, Key.W, Key.E, Key.R,                                      // abilities
			Key.M,                                                           // movement
			Key.S, Key.Z, Key.T, Key.Tab,                                    // tower
		};

		/// <summary>The live table.</summary>
		private static readonly Key[] bound = (Key[])Defaults.Clone();

		/// <summary>Bumps on every change (<see cref="Set"/>/<see cref="ResetAll"/>/
		/// <see cref="SetAll"/>/<see cref="Load()"/>).  A poll, not an event — the caller
		/// reads it live.</summary>
		public static int Version { get; private set; }

		/// <summary>The factory key for <paramref name="action"/>.</summary>
		public static Key Default(KeyAction action) => Defaults[(int)action];

		/// <summary>The live key for <paramref name="action"/>.</summary>
		public static Key Get(KeyAction action) => bound[(int)action];

		/// <summary>A COPY of the live table, in <see cref="KeyAction"/> order.</summary>
		public static Key[] All() => (Key[])bound.Clone();

		/// <summary>True iff every key is its factory key.</summary>
		public static bool AllDefault()
		{
			for (int i = 0; i < Count; i++) if (bound[i] != Defaults[i]) return false;
			return true;
		}

		/// <summary>True iff <paramref name="key"/> may never be bound: none, the modifiers,
		/// context menu and Esc, F8, the digit row (the build slots), anything past the OEM
		/// keys, and any value the enum does not define.</summary>
		public static bool Refused(Key key)
		{
			if (key == Key.None) return true;
			// Unsigned compare: values below LeftShift wrap to large numbers, so one test covers
			// LeftShift and the nine members after it.
			if ((uint)((int)key - (int)Key.LeftShift) <= 9u) return true;   // modifiers, context menu, Esc
			if (key == Key.F8) return true;
			// This is a range test, so it depends on Digit0 coming after Digit1 in the enum.
			if (key >= Key.Digit1 && key <= Key.Digit0) return true;   // the build slots
			if ((int)key > (int)Key.OEM5) return true;
			// Catches integers cast to Key that no member names, including negative ones.
			return !Enum.IsDefined(typeof(Key), key);
		}

		/// <summary>
		/// Bind <paramref name="action"/> to <paramref name="key"/>.
		/// <para>
		/// Any other action holding <paramref name="key"/> takes over this action's old key,
		/// so two actions never share one key.
		/// </para>
		/// </summary>
		/// <returns><c>false</c> iff <paramref name="key"/> is <see cref="Refused"/> (the
		/// binding is unchanged).</returns>
		public static bool Set(KeyAction action, Key key)
		{
			if (Refused(key)) return false;
			int i = (int)action;
			Key old = bound[i];
			// Rebinding an action to its current key succeeds but does not bump Version.
			if (old == key) return true;
			for (int j = 0; j < Count; j++)
			{
				// The table holds no duplicates, so at most one other action matches. That action
				// receives the old key, which makes this a swap.
				if (j != i && bound[j] == key) bound[j] = old;
			}
			bound[i] = key;
			Version++;
			return true;
		}

		/// <summary>Restore every key to its factory key.</summary>
		public static void ResetAll()
		{
			Array.Copy(Defaults, bound, Count);
			Version++;
		}

		/// <summary>Replace the whole table at once.  Refused when ANY key is
		/// <see cref="Refused"/> or two actions share one — the table is all-or-nothing.</summary>
		public static bool SetAll(Key[] keys)
		{
			// The length must equal Count exactly. A rejected table leaves the live table and
			// Version untouched.
			if (keys == null || keys.Length != Count || !Valid(keys)) return false;
			// Copied into the existing array, so later changes to the caller's array do not reach
			// the live table.
			Array.Copy(keys, bound, Count);
			Version++;
			return true;
		}

		/// <summary>True iff no entry is <see cref="Refused"/> and no two collide.</summary>
		private static bool Valid(Key[] keys)
		{
			for (int i = 0; i < keys.Length; i++)
			{
				if (Refused(keys[i])) return false;
				// Each key is compared only with earlier ones, so every pair is checked once.
				for (int j = 0; j < i; j++)
				{
					if (keys[j] == keys[i]) return false;
				}
			}
			return true;
		}

		/// <summary><c>keyboard[Get(action)].wasPressedThisFrame</c> on the live device;
		/// <c>false</c> while <see cref="InputGate.Typing"/>.</summary>
		public static bool Pressed(KeyAction action) => Pressed(Live(), action);

		/// <summary><c>keyboard[Get(action)].isPressed</c> on the live device; gated
		/// exactly like <see cref="Pressed(KeyAction)"/>.</summary>
		public static bool Held(KeyAction action) => Held(Live(), action);

		/// <summary><paramref name="kb"/>-injectable form.  <c>null</c> is read as
		/// "no keyboard".</summary>
		public static bool Pressed(Keyboard kb, KeyAction action) =>
			kb != null && kb[Get(action)].wasPressedThisFrame;

		/// <summary><paramref name="kb"/>-injectable form; <c>null</c> is read as
		/// "no keyboard".</summary>
		public static bool Held(Keyboard kb, KeyAction action) =>
			kb != null && kb[Get(action)].isPressed;

		/// <summary>The live keyboard, or <c>null</c> while the typing gate is up.</summary>
		private static Keyboard Live() => InputGate.Typing ? null : Keyboard.current;

		/// <summary>The PlayerPrefs key for one action — keyed by name, NOT array index, so
		/// reordering the enum can never make an old value bind the wrong key.</summary>
		public static string StoreKey(KeyAction action) => KeyPrefix + action.ToString().ToLowerInvariant();

		/// <summary>Parse a stored value (the <see cref="Key"/>-enum name).  Falls back to
		/// <paramref name="fallback"/> on null/empty, on text not starting with a letter, on
		/// an unknown name, and on a <see cref="Refused"/> key.</summary>
		public static Key Parse(string name, Key fallback)
		{
			// Numeric text is not accepted, so a stored ordinal can never bind.
			if (string.IsNullOrEmpty(name) || !char.IsLetter(name[0])) return fallback;
			Key key;
			// Case-sensitive, matching the exact text Format writes. Refused keys fall back the
			// same way unknown names do.
			if (!Enum.TryParse(name, false, out key) || Refused(key)) return fallback;
			return key;
		}

		/// <summary>The stored text for <paramref name="key"/>.</summary>
		public static string Format(Key key) => key.ToString();

		/// <summary>Load the table from a reader.  <c>null</c> values fall back to their
		/// <see cref="Default"/>; if the loaded table is still invalid the whole table resets.</summary>
		public static void Load(Func<string, string> read)
		{
			Key[] keys = new Key[Count];
			for (int i = 0; i < Count; i++)
			{
				// A null reader reads every action as unset, which gives the factory table.
				keys[i] = Parse(read != null ? read(StoreKey((KeyAction)i)) : null, Defaults[i]);
			}
			// On a duplicate the earlier entry keeps its key and the later one falls back
			// to its factory key.
			for (int i = 0; i < Count; i++)
			{
				for (int j = 0; j < i; j++)
				{
					// The substituted factory key can itself match another loaded key, and SetAll
					// then rejects the table.
					if (keys[j] == keys[i]) { keys[i] = Defaults[i]; break; }
				}
			}
			// Either path bumps Version exactly once.
			if (!SetAll(keys)) ResetAll();
		}

		/// <summary>Save the table through a writer (pair with <see cref="Load(Func{string,string})"/>).</summary>
		public static void Save(Action<string, string> write)
		{
			for (int i = 0; i < Count; i++)
			{
				// Stores names, not ordinals, so Parse can read them back.
				write(StoreKey((KeyAction)i), Format(bound[i]));
			}
		}

		/// <summary>Restore from <c>PlayerPrefs</c> at startup, before the first scene loads.</summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
		public static void Load() => Load(delegate(string k) { return PlayerPrefs.HasKey(k) ? PlayerPrefs.GetString(k) : null; });

		/// <summary>Save to <c>PlayerPrefs</c> and flush with <c>PlayerPrefs.Save</c>.</summary>
		public static void Save()
		{
			Save(delegate(string k, string v) { PlayerPrefs.SetString(k, v); });
			// Flushes to disk now instead of waiting for the save Unity makes at quit.
			PlayerPrefs.Save();
		}
	}
}
