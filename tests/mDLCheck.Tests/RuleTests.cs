using System;
using System.Drawing;
using Xunit;

namespace mDLCheck.Tests
{
    /// <summary>The date and age rules the displayed checks rest on.</summary>
    public class RuleTests
    {
        private static int Expand(int year, bool future)
        {
            using (var form = new Form1())
            {
                // The method is private and reached by reflection; the form exists only to host
                // the call.
                return (int)Harness.Call(form, "ExpandYearIfRequired", year, future);
            }
        }

        [Fact]
        public void TwoDigitPastYearsStayInThePast()
        {
            var now = DateTime.Now.Year;
            Assert.Equal(now, Expand(now % 100, false));
            // One year ahead in two digits would be the future, so it drops a century: in 2025, 26
            // gives 1926, which is now - 99.
            Assert.Equal(now - 99, Expand(now % 100 + 1, false));
            Assert.Equal(1977, Expand(1977, false));
        }

        [Fact]
        public void TwoDigitFutureYearsTakeTheNearestCentury()
        {
            var now = DateTime.Now.Year;
            Assert.Equal(now + 10, Expand((now + 10) % 100, true));
            // The year goes to whichever century is nearer, so now - 40 stays in the current
            // century.
            Assert.Equal(now - 40, Expand((now - 40) % 100, true));
        }

        [Fact]
        public void AgeCountsOnlyBirthdaysReached()
        {
            var today = DateTime.Today;
            Assert.Equal(21, Form1.GetAge(today.AddYears(-21)));
            // One day short of the 21st birthday still counts as 20.
            Assert.Equal(20, Form1.GetAge(today.AddYears(-21).AddDays(1)));
        }

        [Fact]
        public void ExpiredEdlIsRed()
        {
            // Expiry on today's date already shows red, and a birth exactly 20 years ago gives
            // Under 21.
            using (var h = new Harness().Start().Place("edl_dg1.txt", "FamilyName=Murphy\nDateOfExpiry=" + DateTime.Today.ToString("yyyy-MM-dd") + "\nDateOfBirth=" + DateTime.Today.AddYears(-20).ToString("yyyy-MM-dd") + "\n"))
            {
                Assert.Equal(Color.Red, h.Get<System.Windows.Forms.Label>("labelExpDateValue").ForeColor);
                Assert.Equal("Under 21", h.Text("labelOver21"));
            }
        }
    }
}
