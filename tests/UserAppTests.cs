/*
 * Drives the frmDemo window and UserApp's CSalary: the timer-driven bar that bounces between its
 * ends, closing through the button, and the salary methods the form exposes. Private fields and
 * the timer handler are reached by reflection, so ticks can be stepped one at a time without
 * waiting for the real timer.
 */
using System.Reflection;
using System.Windows.Forms;
using UserApp;
using Xunit;

namespace Tests
{
    public class UserAppTests
    {
        /// <summary>
        /// Reads a private instance field by name from the object's runtime type.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Calls the private timer1_Tick handler directly, so each call is exactly one step
        /// whatever the real timer does.
        /// </summary>
        static void Tick(frmDemo form)
        {
            typeof(frmDemo).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { form, System.EventArgs.Empty });
        }

        [Fact]
        public void DemoWindowMovesTheBarAndCloses()
        {
            frmDemo form = new frmDemo();
            form.Show();
            ProgressBar bar = Field<ProgressBar>(form, "pgsBar");
            Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);
            // Pumps messages for up to five seconds, until the running timer has moved the bar off
            // zero.
            System.DateTime until = System.DateTime.Now.AddSeconds(5);
            while (bar.Value == 0 && System.DateTime.Now < until)
                Application.DoEvents();
            Assert.True(bar.Value > 0);

            // Clicking close and then pumping messages is expected to leave the form disposed.
            Field<Button>(form, "btnClose").PerformClick();
            Application.DoEvents();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void BarTurnsAtItsEnds()
        {
            using (frmDemo form = new frmDemo())
            {
                form.Show();
                ProgressBar bar = Field<ProgressBar>(form, "pgsBar");
                // At the maximum, a tick leaves the value alone and only flips direction to -1;
                // the next tick lowers it by one. The minimum mirrors this with direction 1.
                bar.Value = bar.Maximum;
                Tick(form);
                Assert.Equal(bar.Maximum, bar.Value);
                Assert.Equal(-1, Field<int>(form, "direction"));
                Tick(form);
                Assert.Equal(bar.Maximum - 1, bar.Value);

                bar.Value = bar.Minimum;
                Tick(form);
                Assert.Equal(1, Field<int>(form, "direction"));
                Tick(form);
                Assert.Equal(bar.Minimum + 1, bar.Value);
            }
        }

        [Fact]
        public void SalaryThroughTheForm()
        {
            using (frmDemo form = new frmDemo())
            {
                // With defaults, 3 gives 4000. After SalaryInitialize(6000, 0, 100, 50), 3 gives
                // 6000 × 1.6 / 2 + 50 = 4850 and (0, 10000) gives 5050. SalaryConvert(100, 2.5)
                // multiplies to 250.
                Assert.Equal(4000, form.SalaryCalculate(3));
                form.SalaryInitialize(6000, 0, 100, 50);
                Assert.Equal(6000 * 1.6 / 2 + 50, form.SalaryCalculate(3));
                Assert.Equal(10000 / 2 + 50, form.SalaryCalculate(0, 10000));
                Assert.Equal(250, form.SalaryConvert(100, 2.5));
            }
        }

        [Fact]
        public void OvertimeIsPaidAtOneAndAHalfOfTheHourlyRate()
        {
            // After Initialize(5000, 8, 0, 0), one year is expected to give 6000 / 2 plus 6000 ×
            // 1.5 × 8 / 25.25 / 8, about 3000 + 356.44 = 3356.44, compared to six decimal places.
            CSalary salary = new CSalary();
            salary.Initialize(5000, 8, 0, 0);
            double raised = 5000 * 1.2;
            Assert.Equal(raised / 2 + raised * 1.5 * 8 / 25.25 / 8, salary.Calculate(1), 6);
        }
    }
}
