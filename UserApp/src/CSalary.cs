/*
 * Computes a pay amount from a base, full years of service, overtime units, a bonus and a
 * deduction. Initialize sets all four values and they stay set between calls; the default base is
 * 5000.
 */
using System;

namespace UserApp
{
    public class CSalary
    {
        private double Base;
        private double Overtime;
        private double Bonus;
        private double Penny;

        public CSalary()
        {
            Base = 5000;
            Overtime = 0;
            Bonus = 0;
            Penny = 0;
        }

        public double Calculate(int FullYearsInCompany)
        {
            // Dividing by 5.0 keeps fractional steps. With the default base of 5000 and 10 years,
            // the sum is (1 + 2) * 5000 = 15000. With no overtime, bonus or deduction, the result
            // is half of that, 7500.
            double salarySum = (1.0 + FullYearsInCompany / 5.0) * Base;
            double overtimeSum = (salarySum * 1.5);
            overtimeSum = overtimeSum * Overtime / 25.25 / 8;
            return (salarySum / 2 + overtimeSum) + Bonus - Penny;
        }

        public double Calculate(int FullYearsInCompany, double newBase)
        {
            double salarySum = (1.0 + FullYearsInCompany / 5.0) * newBase;
            double overtimeSum = (salarySum * 1.5);
            overtimeSum = overtimeSum * Overtime / 25.25 / 8;
            return (salarySum / 2 + overtimeSum) + Bonus - Penny;
        }

        public float Convert(float Original, float Rate)
        {
            return Original * Rate;
        }

        public void Initialize(int ABase, int AOvertime, int ABonus, int APenny)
        {
            if (ABase != Base)
                Base = ABase;

            if (AOvertime != Overtime)
                Overtime = AOvertime;

            if (ABonus != Bonus)
                Bonus = ABonus;

            if (APenny != Penny)
                Penny = APenny;
        }
    }
}
