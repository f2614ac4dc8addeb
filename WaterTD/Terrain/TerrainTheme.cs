using System.Globalization;
using UnityEngine;

namespace WaterTD.Terrain
{
    /// <summary>
    /// The terrain's palette, as DATA: ramps, tones and detail colours the shaders read,
    /// plus the foliage, feature and bank sheets.
    ///
    /// Detail arrays of the wrong shape fall back to the <see cref="Meadow"/> built-in.
    /// </summary>
    [CreateAssetMenu(menuName = "WaterTD/Terrain Theme")]
    public class TerrainTheme : ScriptableObject
    {
        // ---- lengths: the numbers the shaders' loops are written against ---------
        public const int RampLength = 5;
        public const int SoakLength = 6;
        /// <summary>
        /// Three faces of eight colours each (dirt, stone, reinforced): 3 × 8 = 24.
        /// </summary>
        public const int FaceLength = 24;
        public const int DetailLength = 9;
        public const int WornLength = 3;
        public const int BedDetailLength = 8;
        public const int LandDetailLength = 16;
        public const int RoadLength = 3;

        /// <summary>
        /// A theme asset with no look chosen draws as Meadow.
        /// </summary>
        public ThemeLook look = ThemeLook.Meadow;

        [Header("Foliage (2026-10-05)")]
        public Texture2D foliageAtlas;
        public int foliageSlotPx = 48;
        public float foliageCell = 3.0f;
        [Range(0f, 1f)] public float foliageDensity = 0.30f;
        public float foliageGrove = 14f;
        public float foliageInland = 1.5f;

        // ---- features + banks ------------------------------------------------------
        public Texture2D featureAtlas;     // feature kinds, one slot per featureSlotPx across
        /// <summary>
        /// Feature slot width in pixels. A width of zero or less gives no feature slots at all.
        /// </summary>
        public int featureSlotPx = 96;
        public Texture2D bankAtlas;
        public int bankSlotPx = 24;
        public Texture2D understoryAtlas;

        // ---- foliage kinds: the catalogue the renderer is built from -------------
        public FoliageSlot[] foliageSlots = new FoliageSlot[0];

        // ---- the second understorey ----
        public int underSlotPx = 24;
        /// <summary>
        /// Defaults to an empty array rather than null, so the slot lists can be walked without a
        /// null check.
        /// </summary>
        public FoliageSlot[] understorySlots = new FoliageSlot[0];

        public string soundtrack = "";

        /// <summary>
        /// Takes exactly six hex digits, RR GG BB, with no leading '#'. Alpha is always 255 and
        /// anything after the sixth character is ignored. Fewer than six characters throws from
        /// Substring, and a non-hex digit throws from byte.Parse.
        /// </summary>
        public static Color Hex(string h)
        {
            return new Color32(
                byte.Parse(h.Substring(0, 2), NumberStyles.HexNumber),
                byte.Parse(h.Substring(2, 2), NumberStyles.HexNumber),
                byte.Parse(h.Substring(4, 2), NumberStyles.HexNumber),
                255);
        }

        // ---- the fallback: never null, never a game with no colour ----------------------

        static TerrainTheme meadow;
        public static TerrainTheme Meadow
        {
            get
            {
                // Created lazily, once. Unity's overloaded == also treats a destroyed instance as
                // null, so a destroyed built-in is simply rebuilt. The built-in takes its colours
                // from the field initialisers below.
                if (meadow == null)
                {
                    meadow = CreateInstance<TerrainTheme>();
                    meadow.name = "Meadow (built in)";
                    // DontSave keeps the runtime-made built-in out of scenes and assets.
                    meadow.hideFlags = HideFlags.DontSave;
                }
                return meadow;
            }
        }

        /// <summary>
        /// Unity's != also catches a destroyed asset, so any theme that is missing or gone falls
        /// back to the built-in.
        /// </summary>
        public static TerrainTheme Resolve(TerrainTheme t) => t != null ? t : Meadow;

        /// <summary>How many feature slots fit across the feature sheet; 0 without one.</summary>
        public int FeatureSlots => featureAtlas != null && featureSlotPx > 0 ? featureAtlas.width / featureSlotPx : 0;

        /// <summary>
        /// Reports only the first mismatch, in this order. Returns true with a null why when every
        /// array has its shader length. The single colours and the foliage data are not checked.
        /// </summary>
        public bool ShapeOk(out string why)
        {
            why = Check(dirtRamp, RampLength, nameof(dirtRamp))
               ?? Check(stoneRamp, RampLength, nameof(stoneRamp))
               ?? Check(reinforcedRamp, RampLength, nameof(reinforcedRamp))
               ?? Check(baseRamp, RampLength, nameof(baseRamp))
               ?? Check(soakRamp, SoakLength, nameof(soakRamp))
               ?? Check(roadTones, RoadLength, nameof(roadTones))
               ?? Check(iceRamp, RampLength, nameof(iceRamp))      // a short ramp
               ?? Check(faceRamps, FaceLength, nameof(faceRamps))  // is WRONG, not absent — the shader strides by constant
               ?? Check(detailColours, DetailLength, nameof(detailColours))
               ?? Check(wornDirtRamp, WornLength, nameof(wornDirtRamp))
               ?? Check(riverbedRamp, RampLength, nameof(riverbedRamp))
               ?? Check(bedDetail, BedDetailLength, nameof(bedDetail))
               ?? Check(landDetail, LandDetailLength, nameof(landDetail));
            return why == null;
        }

        /// <summary>The bed's eight detail colours, WITH their fallback to Meadow's.</summary>
        public Color[] BedDetail => Ok(bedDetail, BedDetailLength) ? bedDetail : Meadow.bedDetail;

        /// <summary>The land's detail colours WITH their fallback — the twin of <see cref="BedDetail"/>.</summary>
        public Color[] LandDetail => Ok(landDetail, LandDetailLength) ? landDetail : Meadow.landDetail;

        /// <summary>
        /// Null and wrong-length arrays both fail, so the caller takes Meadow's array instead.
        /// </summary>
        static bool Ok(Color[] a, int n) => a != null && a.Length == n;

        /// <summary>
        /// For example, a 16-entry faceRamps gives "faceRamps has 16 colours, the shader takes 24".
        /// A null array counts as 0 colours.
        /// </summary>
        static string Check(Color[] a, int n, string name)
            => a == null || a.Length != n ? $"{name} has {(a == null ? 0 : a.Length)} colours, the shader takes {n}" : null;

        // ---- Meadow: the built-in palette ------------------------------------
        public Color[] dirtRamp =
        {
            Hex("314C2C"), Hex("4E7340"), Hex("658C4F"), Hex("7D5F41"), Hex("9E8059"),
        };
        public Color[] stoneRamp =
        {
            Hex("252D37"), Hex("36414E"), Hex("4A5766"), Hex("5F6D7C"), Hex("758393"),
        };
        public Color[] reinforcedRamp =
        {
            Hex("615550"), Hex("85766F"), Hex("A8988F"), Hex("CCBDB1"), Hex("EBE1D8"),
        };
        public Color[] baseRamp =
        {
            Hex("F0E2BF"), Hex("E8D7AC"), Hex("E6D3A6"), Hex("DDC898"), Hex("C9B07E"),
        };
        /// <summary>
        /// These are separate fields from baseRamp, so editing the ramp does not change them.
        /// </summary>
        public Color baseSand = Hex("DDC898");
        public Color baseSandPatch = Hex("E6D3A6");
        public Color baseRim = Hex("C9B07E");

        public Color[] roadTones =
        {
            Hex("CEB684"), Hex("D8C292"), Hex("C4AB7A"),
        };

        /// <summary>
        /// Six entries here, one more than the other ramps, to match SoakLength.
        /// </summary>
        public Color[] soakRamp =
        {
            Hex("BAA880"), Hex("887E64"), Hex("6D6E60"), Hex("57605D"), Hex("414F5F"), Hex("2C3E50"),
        };

        public Color[] iceRamp =
        {
            Hex("CFEEFF"), Hex("B6DFF7"), Hex("9CCBEC"), Hex("83B7DF"), Hex("6AA0CF"),
        };

        // three faces of eight: dirt, stone, reinforced
        public Color[] faceRamps =
        {
            Hex("1F170F"), Hex("5E4631"), Hex("6A4F37"), Hex("7D5F41"), Hex("7D5F41"), Hex("8C6C4A"), Hex("9E8059"), Hex("AE9066"),
            Hex("14181E"), Hex("1E252E"), Hex("232A34"), Hex("28303B"), Hex("28303B"), Hex("2D3641"), Hex("313B46"), Hex("36414E"),
            Hex("221C1A"), Hex("5A4F4A"), Hex("61554F"), Hex("6A5D57"), Hex("6A5D57"), Hex("75675F"), Hex("85766F"), Hex("978780"),
        };

        public Color[] detailColours =
        {
            Hex("4E7340"), Hex("5F8A4C"), Hex("D9D0B0"), Hex("B7A3C8"), Hex("E3C46A"),
            Hex("5A5F5C"), Hex("7C827D"), Hex("46372A"), Hex("5C4A38"),
        };

        public Color[] wornDirtRamp =
        {
            Hex("A9714A"), Hex("7D4E33"), Hex("573524"),
        };

        // ---- mud's ramp ------------------------------------
        public Color[] riverbedRamp =
        {
            Hex("1F160F"), Hex("251B12"), Hex("2B2116"), Hex("32271A"), Hex("3A2D1F"),
        };

        // ---- the bed's eight colours ------------
        public Color[] bedDetail =
        {
            Hex("45382A"), Hex("675845"),
            Hex("564838"), Hex("35291E"),
            Hex("46372A"), Hex("5C4A38"),
            Hex("46372A"), Hex("5C4A38"),
        };

        // ---- the land's detail colours -----------------
        public Color[] landDetail =
        {
            Hex("466A3A"), Hex("4E7340"), Hex("A597BA"), Hex("CFC28A"), Hex("6F6447"), Hex("7C7050"),
            Hex("44523A"), Hex("4A5A3A"), Hex("9C8A62"), Hex("B8A070"), Hex("C9B07E"), Hex("D2BC8C"),
            Hex("DDC898"), Hex("466A3A"), Hex("466A3A"), Hex("466A3A"),
        };

        // ---- the island's own ground ----
        public Color islandBed    = Hex("2B2116");
        public Color islandShore  = Hex("3A2D1F");
        public Color grassShade   = Hex("3A5934");
        public Color edgeColor    = Hex("30221E");
    }

    /// <summary>The look a theme draws with.</summary>
    public enum ThemeLook { Meadow = 0, Sand = 1, Rock = 2, Snow = 3 }
}
