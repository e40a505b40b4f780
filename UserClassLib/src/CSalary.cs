using System;

namespace UserClassLib
{
    // Salary class
    public class CSalary
    {
        // Methods for public usage
        public CSalary()
        // constructor for default of all salary components
        {
            Base = 5000; Overtime = 0; Bonus = 0; Penny = 0;
        }
        public double Calculate(int FullYearsInCompany)
        // calculate the net salary
        {
            // Seniority raises pay by a fifth of Base per full year, not in steps: 3 years gives
            // 1.6 * Base, and 5 years with Base 5000 gives 10000.
            double l_rRaise = (1 + FullYearsInCompany / 5.0) * Base;
            // Overtime is paid at 1.5 times an hourly rate of the raised pay divided by 25.25 and
            // then by 8.
            double l_rSalOvertime = l_rRaise * 1.5 * Overtime / 25.25 / 8.0;
            // Only half of the raised pay is kept, so Base 5000 at 0 years with nothing else gives
            // 2500.
            return l_rRaise / 2.0 + l_rSalOvertime + Bonus - Penny;
        }
        public double Calculate(int FullYearsInCompany, double newBase)
        // calculate the net salary with new Base
        {
            // Same formula as above, but newBase replaces the stored Base for this call only.
            double l_rRaise = (1 + FullYearsInCompany / 5.0) * newBase;
            double l_rSalOvertime = l_rRaise * 1.5 * Overtime / 25.25 / 8.0;
            return l_rRaise / 2.0 + l_rSalOvertime + Bonus - Penny;
        }
        public float Convert(float Original, float Rate)
        // convert currency
        {
            return Original * Rate;
        }
        /// <summary>
        /// Components arrive as whole numbers. Each field ends equal to its argument, because a
        /// field is only skipped when it already holds that value.
        /// </summary>
        public void Initialize(int ABase, int AOvertime, int ABonus, int APenny)
        // change all of salary components
        {
            if (ABase != Base) this.Base = ABase;
            if (AOvertime != Overtime) this.Overtime = AOvertime;
            if (ABonus != Bonus) this.Bonus = ABonus;
            if (APenny != Penny) this.Penny = APenny;
        }

        // Data for internal usage
        private double Base;
        private double Overtime;
        private double Bonus;
        private double Penny;

    }
}
