/*
 * Checks the inlet's pour arithmetic: how a per-second rate becomes whole particles per step with
 * the remainder carried over, how a grant is capped, and that a seeded pour schedule is
 * contiguous, repeatable and keeps its segment lengths within their ranges.
 */
using UnityEngine;
using WaterTD.Fluid;
using Xunit;

namespace WaterTD.Tests
{
    public class PourTests
    {
        [Fact]
        public void AllowanceBanksTheFractionAndUnlimitedIgnoresTheCarry()
        {
            float carry = 0f;
            int total = 0;
            // 30 a second at 1/60 s is 0.5 a step; the half carries over, so 60 steps yield about
            // 30, and float rounding allows 29.
            for (int i = 0; i < 60; i++) total += InletMath.Allowance(30f, 1f / 60f, ref carry);
            Assert.InRange(total, 29, 30);                       // half a particle a step adds up
            Assert.Equal(0, InletMath.Allowance(30f, -1f, ref carry));   // a negative step banks nothing
            // A rate of 0 means no limit and resets the carry to 0.
            Assert.Equal(InletMath.Unlimited, InletMath.Allowance(0f, 1f, ref carry));
            Assert.Equal(0f, carry);
            // In these cases the grant is the smaller of the last two arguments, and 0 when the
            // first is negative.
            Assert.Equal(3, InletMath.CouldGrant(10, 3, InletMath.Unlimited));
            Assert.Equal(2, InletMath.CouldGrant(10, 3, 2));
            Assert.Equal(0, InletMath.CouldGrant(-4, 3, 2));
        }

        [Fact]
        public void ASeededScheduleIsContiguousRepeatableAndNeverRushesTwice()
        {
            // Seed 7, with the schedule laid out over 600 seconds.
            var a = new PourSequence(7, 2, 1f, 1f, 1f);
            var segs = a.Segments(600f);
            Assert.True(segs.Count > 10);
            for (int i = 1; i < segs.Count; i++)
            {
                Assert.Equal(segs[i - 1].start + segs[i - 1].duration, segs[i].start, 3);
                Assert.False(segs[i - 1].kind == PourKind.Rush && segs[i].kind == PourKind.Rush);
                float d = segs[i].duration;
                if (segs[i].kind == PourKind.Rush) Assert.InRange(d, PourSequence.RushMin, PourSequence.RushMax);
                else Assert.InRange(d, PourSequence.SegMin, PourSequence.SegMax);
            }
            var b = new PourSequence(7, 2, 1f, 1f, 1f);
            // A second instance with the same seed reports the same kind at the midpoint of every
            // segment.
            foreach (var s in segs) Assert.Equal(s.kind, b.KindAt(s.start + s.duration * 0.5f));
            // With the last two arguments at 0 the schedule stays Steady.
            Assert.Equal(PourKind.Steady, new PourSequence(7, 2, 1f, 0f, 0f).KindAt(123f));
        }
    }
}
