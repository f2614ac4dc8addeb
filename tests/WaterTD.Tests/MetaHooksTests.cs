/*
 * Checks three pieces of meta-game bookkeeping: EndRecorder banking a level's end or an abandon at
 * most once, Playtest queueing only with consent or an always flag, and MetaHooks' static Effects
 * and SelectedLevel falling back when unset. The MetaHooks tests put both statics back to null in
 * finally, so later tests start from the unset state.
 */
using UnityEngine;
using WaterTD.Game;
using WaterTD.Meta;
using Xunit;

namespace WaterTD.Tests
{
    public class EndRecorderTests
    {
        [Fact]
        public void TheLevelsEndIsRecordedOnceAndNothingBeforeIt()
        {
            // Build and Wave are not ends; the first Lost records, and every later phase or claim
            // is refused.
            var r = new EndRecorder();
            Assert.False(r.ShouldRecord(LevelPhase.Build));
            Assert.False(r.ShouldRecord(LevelPhase.Wave));
            Assert.True(r.ShouldRecord(LevelPhase.Lost));
            Assert.False(r.ShouldRecord(LevelPhase.Lost));   // the next frame still reads Lost
            Assert.False(r.ShouldRecord(LevelPhase.Won));
            Assert.False(r.TryClaim());                       // no abandon after the end was banked
        }

        [Fact]
        public void AnAbandonClaimsTheOneRecord()
        {
            // A claim made first blocks later claims and any recorded end.
            var r = new EndRecorder();
            Assert.True(r.TryClaim());
            Assert.False(r.TryClaim());
            Assert.False(r.ShouldRecord(LevelPhase.Won));     // quitting mid-end does not bank twice
        }
    }

    public class PlaytestConsentTests
    {
        [Fact]
        public void OnlyConsentOrAnAlwaysQueueAndAFreshTesterHasNotConsented()
        {
            // A fresh state starts at Off, and Off queues only when the second argument is true.
            Assert.Equal(PlaytestConsent.Off, new PlaytestState().Consent);
            Assert.False(Playtest.ShouldQueue(new PlaytestState().Consent, false));
            Assert.False(Playtest.ShouldQueue(PlaytestConsent.Off, false));
            Assert.True(Playtest.ShouldQueue(PlaytestConsent.On, false));
            Assert.True(Playtest.ShouldQueue(PlaytestConsent.Off, true));
        }
    }

    // MetaHooks is static: one at a time with the other engine tests.
    [Collection("engine")]
    public class MetaHooksTests
    {
        [Fact]
        public void EffectsFallBackToTheDevDefaultsWhenTheMenuSideLeftNone()
        {
            try
            {
                // A null Effects resolves to defaults with both fastForward and uncapped on, while
                // FreshSave has both off.
                MetaHooks.Effects = null;
                Assert.True(MetaHooks.ResolveEffects().fastForward);
                Assert.True(MetaHooks.ResolveEffects().uncapped);

                MetaHooks.Effects = SkillEffects.FreshSave;
                Assert.False(MetaHooks.ResolveEffects().fastForward);
                Assert.False(MetaHooks.ResolveEffects().uncapped);
            }
            finally { MetaHooks.Effects = null; }
        }

        [Fact]
        public void TheLevelPickedOnTheMenuWinsOverTheScenesOwn()
        {
            var own = ScriptableObject.CreateInstance<LevelAsset>();
            var picked = ScriptableObject.CreateInstance<LevelAsset>();
            try
            {
                // ResolveLevel returns the menu's pick while it is set and alive, otherwise the
                // scene's own level.
                MetaHooks.SelectedLevel = null;
                Assert.Same(own, MetaHooks.ResolveLevel(own));
                MetaHooks.SelectedLevel = picked;
                Assert.Same(picked, MetaHooks.ResolveLevel(own));
                Object.DestroyImmediate(picked);                // a destroyed pick counts as none
                Assert.Same(own, MetaHooks.ResolveLevel(own));
            }
            finally { MetaHooks.SelectedLevel = null; }
        }
    }
}
