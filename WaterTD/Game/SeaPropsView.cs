using UnityEngine;
using WaterTD.ArtPipeline;
using WaterTD.Buildables;
using WaterTD.Terrain;

namespace WaterTD.Game
{
  // landmarks stage in the land, so they are ordinary world sprites: built once when the level materialises, snapped to the same quarter pixel grid as the waves, never regenerated.
  public sealed class SeaPropsView : MonoBehaviour
  {
    public const int Queue = 2500;
    public const int GullQueue = 2501;

    public const float GullFps = 3f;
    public const float GullDrift = 0.3f;

    public const float GullLoopSeconds = 14f;
    public static readonly Color32 NightWater = new( // 255 * night / day: the water layer dims by the same ratio as the sea ramp's second colour.
      (byte)(255 * SeaSky.Ramp[1].r / SeaSky.DayRamp[1].r), (byte)(255 * SeaSky.Ramp[1].g / SeaSky.DayRamp[1].g), (byte)(255 * SeaSky.Ramp[1].b / SeaSky.DayRamp[1].b), 255);

    readonly System.Collections.Generic.List<SpriteRenderer> foam = new();
    readonly System.Collections.Generic.List<SpriteRenderer> water = new();
    readonly System.Collections.Generic.List<(SpriteRenderer renderer, Sprite[] frames, Vector2 at, float offset)> gulls = new();
    float tintedNight = -1f;

    SeaSky sea;

    public static string ArtKey(string key, ThemeLook look)
    {
      // Only stone keys get a theme prefix; every other key maps straight through.
      if (System.Array.IndexOf(SpriteKeys.SeaStone, key) < 0) return SpriteKeys.Sea(key);
      var lit = look switch { ThemeLook.Sand => "sand", ThemeLook.Rock => "rock", _ => "meadow" };
      return SpriteKeys.Sea(lit + "_" + key);
    }

    public static SeaPropsView Build(System.Collections.Generic.IReadOnlyList<SeaProp> props, SpriteLibrary library,
      ThemeLook look, SeaSky sea, Transform parent)
    {
      var holder = new GameObject("Sea props");
      holder.transform.SetParent(parent, false);
      var view = holder.AddComponent<SeaPropsView>();
      view.sea = sea;
      for (var i = 0; i < props.Count; i++)
      {
        var prop = props[i];
        var clip = library.ResolveFrames(ArtKey(prop.key, look));
        if (prop.key == "gull")
        {
          var flyer = view.Renderer($"Gull {i}", clip[0], GullQueue, prop.at);
          view.gulls.Add((flyer, clip, prop.at, i * 1.7f)); // the offset keeps neighbouring gulls out of step in both wing beat and circle.
        }
        else
        {
          view.Renderer(prop.key, clip[0], Queue, prop.at);
          // Frame 1 is a foam layer and frame 2 a water layer, stacked on the base at the same
          // spot and queue.
          if (clip.Length > 1) view.foam.Add(view.Renderer(prop.key + " foam", clip[1], Queue, prop.at));
          if (clip.Length > 2) view.water.Add(view.Renderer(prop.key + " water", clip[2], Queue, prop.at));
        }
      }
      return view;
    }

    SpriteRenderer Renderer(string name, Sprite sprite, int queue, Vector2 at)
    {
      var node = new GameObject(name);
      node.transform.SetParent(transform, false);
      var sr = node.AddComponent<SpriteRenderer>();
      sr.sprite = sprite;
      UnderWater.Sink(sr, queue);
      node.transform.position = Snap(at, sprite);
      return sr;
    }

    // snap to the 1/16 grid, offset by half the sprite size so odd sizes land on whole pixels too.
    static Vector3 Snap(Vector2 at, Sprite s)
    {
      // A null sprite snaps to the plain 1/16 grid.
      var rect = s != null ? s.rect : default;
      // For example, at.x 1.5 with width 5: round(24 - 2.5) = 22, plus 2.5 gives 24.5, divided by
      // 16 gives 1.53125.
      return new Vector3((Mathf.Round(at.x * 16f - rect.width * 0.5f) + rect.width * 0.5f) / 16f,
        (Mathf.Round(at.y * 16f - rect.height * 0.5f) + rect.height * 0.5f) / 16f, 0);
    }

    void Update()
    {
      var night = sea != null ? sea.Night : 0f;
      // tintedNight starts at -1, so the first Update always tints, even when night is 0. After
      // that, colours are rewritten only when night changes.
      if (night != tintedNight)
      {
        var foamAt = SeaSky.Mix(SeaSky.DayFoam, SeaSky.Foam, night); // foam shares SeaSky's own day and night colours.
        foreach (var r in foam) r.color = foamAt;
        var waterAt = SeaSky.Mix(new Color32(255, 255, 255, 255), NightWater, night);
        foreach (var r in water) r.color = waterAt;
        tintedNight = night;
      }
      // gulls on their circles.
      var now = VisualClock.Now;
      var radius = 0.6684508f;
      foreach (var (renderer, clip, center, offset) in gulls)
      {
        // Cycles at GullFps. For example, now 2 and offset 1.7 give floor(3.7 * 3) = 11, which is
        // frame 3 of a four-frame clip.
        renderer.sprite = clip[Mathf.FloorToInt((now + offset) * GullFps) % clip.Length];
        // Converts time to an angle, one full circle every GullLoopSeconds. The offset is tripled
        // here so a gull's circle phase differs from its wing-beat phase.
        var t = (now + offset * 3f) / GullLoopSeconds * 2f * Mathf.PI;
        // Sin is scaled by 0.6 to flatten the circle into an ellipse. Snapping uses the current
        // frame, so frames of different sizes still land on whole pixels.
        renderer.transform.position = Snap(center + new Vector2(Mathf.Cos(t), Mathf.Sin(t) * 0.6f) * radius, renderer.sprite);
      }
    }
  }
}
