using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Abilities;
using Xunit;

namespace WaterTD.Tests
{
    // The ability controller as the player drives it: keys and clicks through the input
    // stand-in, one engine frame at a time, with no sim behind it.
    [Collection("engine")]
    public class AbilityTests
    {
        static AbilityDefinition Def(AbilityKind kind, float cooldown, bool targetless = false, bool twoClick = false)
        {
            var d = ScriptableObject.CreateInstance<AbilityDefinition>();
            d.kind = kind;
            d.cooldownSeconds = cooldown;
            d.targetless = targetless;
            d.twoClick = twoClick;
            // A length of 1 is what the two-click test measures the clamped wall against.
            d.durationSeconds = 1f;
            d.length = 1f;
            return d;
        }

        // A controller over the given abilities (the fireball holds two charges), in a wave,
        // under an orthographic camera, with the pointer mid-screen, in a scene cleared of what
        // earlier tests left.
        static AbilityController Make(params AbilityDefinition[] defs)
        {
            Engine.SetPaths(TempDir.Make());
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
                Object.Destroy(root);
            // Runs one frame so the destroys above land before the new camera and controller
            // exist.
            Engine.Frame();
            // The tests rely on Q and W reaching slots 0 and 1.
            Keybinds.ResetAll();
            // A test that pauses and then fails would otherwise leave the next test paused.
            Time.timeScale = 1f;
            // Tagged so Camera.main finds it, which Done relies on.
            var cam = new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.orthographic = true;
            var ab = new GameObject("Abilities").AddComponent<AbilityController>();
            // The fireball gets two charges; every other kind gets one.
            ab.Configure(null, new List<AbilityDefinition>(defs), d => d.kind == AbilityKind.Fireball ? 2 : 1);
            ab.CastingAllowed = true;
            Mouse.current.StandInMove(new Vector2(960f, 540f));
            return ab;
        }

        static void Done(AbilityController ab)
        {
            Object.Destroy(ab.gameObject);
            // This assumes the test's camera is still the main one.
            Object.Destroy(Camera.main.gameObject);
            Engine.Frame();
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }

        /// <summary>
        /// Down for one frame and up on the next, so the controller reads one press.
        /// </summary>
        static void Press(Key key)
        {
            Keyboard.current.StandInSet(key, true);
            Engine.Frame();
            Keyboard.current.StandInSet(key, false);
            Engine.Frame();
        }

        // Clicks a mouse button; true when the controller took the click.
        static bool Click(AbilityController ab, int button = 0)
        {
            Mouse.current.StandInButton(button, true);
            Engine.Frame();
            // Read on the frame the button is down; by the release frame the flag is gone.
            bool took = ab.CastClickThisFrame;
            Mouse.current.StandInButton(button, false);
            Engine.Frame();
            return took;
        }

        [Fact]
        public void ArmingTogglesSwitchesAndIsDroppedOutsideTheWave()
        {
            var ab = Make(Def(AbilityKind.Fireball, 5f), Def(AbilityKind.Lightning, 5f));
            try
            {
                Press(Key.Q);
                Assert.Equal(0, ab.ArmedIndex);
                Press(Key.Q);                                   // the same key again disarms
                Assert.False(ab.Armed);
                ab.Arm(0);
                ab.Arm(1);                                      // another slot takes over
                Assert.Equal(1, ab.ArmedIndex);
                ab.Arm(-1);
                Assert.Equal(-1, ab.ArmedIndex);

                ab.Arm(0);
                Click(ab, 1);                                   // a right click cancels, casting nothing
                Assert.False(ab.Armed);
                Assert.Equal(0, ab.CastsOf(AbilityKind.Fireball));

                // The finally block restores the time scale if an assert fails while paused.
                Time.timeScale = 0f;                            // paused: the keys are not read
                Press(Key.Q);
                Assert.False(ab.Armed);
                ab.CastWhileStopped = true;                     // held for the tutorial: they are
                Press(Key.Q);
                Assert.True(ab.Armed);
                Time.timeScale = 1f;

                ab.CastingAllowed = false;                      // the wave is over
                // The controller only notices on its next frame that casting has stopped.
                Engine.Frame();
                Assert.False(ab.Armed);
                // W is slot 1's key; it is ignored as well outside the wave.
                Press(Key.W);
                Assert.False(ab.Armed);
            }
            finally { Time.timeScale = 1f; Done(ab); }
        }

        [Fact]
        public void ATwoClickCastTakesBothEndsAndClampsTheSecond()
        {
            var ab = Make(Def(AbilityKind.TidalWall, 5f, twoClick: true));
            try
            {
                Vector2 a = default, b = default;
                int painted = 0;
                ab.IcePainter = (from, to, length, lifetime, halfWidth) => { a = from; b = to; painted++; };
                ab.Arm(0);
                Assert.True(Click(ab));
                Assert.Equal(0, painted);                       // the first click only sets an end
                Assert.True(ab.Armed);
                // This is 600 px right of the first end, farther than the wall's length of 1, so
                // the second end gets clamped.
                Mouse.current.StandInMove(new Vector2(1560f, 540f));
                Assert.True(Click(ab));
                Assert.Equal(1, painted);
                Assert.Equal(1, ab.CastsOf(AbilityKind.TidalWall));
                Assert.False(ab.Armed);
                Assert.Equal(1f, Vector2.Distance(a, b), 3);    // held to the wall's length
                // The clamp shortens the wall but keeps the direction of the drag.
                Assert.True(b.x > a.x);
            }
            finally { Done(ab); }
        }

        [Fact]
        public void AChargeIsSpentOnTheCastAndAClickWithoutOneIsRefused()
        {
            var ab = Make(Def(AbilityKind.Lightning, 1f), Def(AbilityKind.Reverse, 1f, targetless: true));
            var refused = new List<int>();
            // Refused reports the slot index, not the kind.
            ab.Refused += refused.Add;
            try
            {
                ab.Arm(0);
                Assert.True(Click(ab));
                Assert.Equal(1, ab.CastsOf(AbilityKind.Lightning));
                Assert.Equal(0, ab.Abilities[0].Charges);
                Assert.False(ab.Armed);
                Assert.True(ab.Abilities[0].CooldownRemaining > 0f);   // a strike resolves at once

                ab.Arm(0);                                      // armed while spent: the click is refused
                Assert.True(Click(ab));
                Assert.Equal(new[] { 0 }, refused);
                Assert.Equal(1, ab.CastsOf(AbilityKind.Lightning));
                Assert.True(ab.Armed);

                // At 60 frames a second, 60 frames are the one-second cooldown.
                Frames(60);                                     // a second of cooldown brings the charge back
                Assert.True(ab.Abilities[0].Ready);
                Assert.True(Click(ab));
                Assert.Equal(2, ab.CastsOf(AbilityKind.Lightning));

                // Reverse sits in slot 1, so it takes W.
                Press(Key.W);                                   // targetless: the key is the cast
                Assert.False(ab.Armed);
                Assert.Equal(1, ab.CastsOf(AbilityKind.Reverse));
                Assert.True(ab.Running(1));
                // Arm on a spent ability is refused without arming, which adds a second entry.
                ab.Arm(1);                                      // spent and still running: refused
                Assert.Equal(new[] { 0, 1 }, refused);
                Assert.Equal(1, ab.CastsOf(AbilityKind.Reverse));
            }
            finally { Done(ab); }
        }

        [Fact]
        public void TheCooldownWaitsForTheCastToResolveAndRefillsOneChargeAtATime()
        {
            var ab = Make(Def(AbilityKind.Fireball, 1f));
            try
            {
                var fireball = ab.Abilities[0];
                ab.Arm(0);
                // Two casts in a row use up both fireball charges.
                Click(ab);
                ab.Arm(0);
                Click(ab);
                Assert.Equal(2, ab.CastsOf(AbilityKind.Fireball));
                Assert.Equal(0, fireball.Charges);
                Assert.True(ab.Running(0));
                Assert.Equal(0f, fireball.CooldownRemaining);   // still falling: no recovery yet

                // These are the frames that cover the fall at 60 per second, rounded up.
                Frames(Mathf.CeilToInt(AbilityController.FallSeconds * 60f));
                Assert.False(ab.Running(0));
                Assert.True(fireball.CooldownRemaining > 0f);   // landed: recovery runs
                // 61 frames give one frame of margin past the one-second cooldown.
                Frames(61);
                Assert.Equal(1, fireball.Charges);
                // Charges come back one at a time, so the second needs its own second.
                Frames(60);
                Assert.Equal(2, fireball.Charges);
                Assert.Equal(0f, fireball.Cooldown01);
            }
            finally { Done(ab); }
        }

        [Fact]
        public void ALockedKindIsRefusedAndLockingTheArmedOneDisarmsIt()
        {
            var ab = Make(Def(AbilityKind.Fireball, 5f), Def(AbilityKind.Lightning, 5f));
            var refused = new List<int>();
            ab.Refused += refused.Add;
            try
            {
                ab.Arm(1);
                // Locking the armed kind also drops the arm.
                ab.SetLockedKinds(new List<AbilityKind> { AbilityKind.Lightning });
                Assert.False(ab.Armed);
                Assert.True(ab.KindLocked(AbilityKind.Lightning));
                Assert.True(ab.Locked(1));
                Assert.False(ab.Locked(0));

                // The key and a direct Arm are each refused, and each reports slot 1.
                Press(Key.W);
                ab.Arm(1);
                Assert.False(ab.Armed);
                Assert.Equal(new[] { 1, 1 }, refused);

                // An empty list lifts every lock.
                ab.SetLockedKinds(new List<AbilityKind>());    // unlocked again
                Press(Key.W);
                Assert.Equal(1, ab.ArmedIndex);
            }
            finally { Done(ab); }
        }
    }
}
