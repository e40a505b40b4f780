/*
 * Counts a worker's completed years since JobStart up to a given date and passes that count to the
 * worker's CSalary to get a salary figure.
 */
using System;

namespace UserClassLib
{
    // CWorker class
    public class CWorker
    {
        // Methods for public usage
        public int GetFullYearsByDate(DateTime curDate)
        {
            int YS, MS, DS,
                YC, MC, DC,
                t1, t2;

            YS = JobStart.Year; MS = JobStart.Month; DS = JobStart.Day;
            YC = curDate.Year; MC = curDate.Month; DC = curDate.Day;
            t1 = -1; t2 = 0;
            // A date whose year is before the start year gives -1; otherwise one year is dropped
            // until the anniversary is reached, so five years apart with start day 15 and current
            // day 10 in the same month gives 4.
            if (YC - YS >= 0)
            {
                t1 = YC - YS;
                if (t1 != 0)
                {
                    if (MS == MC)
                    {
                        if (DS > DC) t2 = -1;
                    }
                    else if (MS > MC) t2 = -1;
                }
            }
            return t1 + t2;
        }

        public double CalculateSalary(DateTime curDate)
        {
            return this.Salary.Calculate(this.GetFullYearsByDate(curDate));
        }

        // Data for public usage
        public string FirstName;
        public string LastName;
        public string NickName;
        public string Division;
        public string Position;
        public DateTime JobStart;
        public CSalary Salary = new CSalary();
    }
}
