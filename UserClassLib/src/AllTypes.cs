/*
 * Holds one public field of each of several value and reference types, fills them with fixed
 * defaults in the constructor, and renders the scalar fields as a multi-line text report.
 */
using System;

namespace UserClassLib
{
    // AllTypes class
    public class AllTypes
    {
        // Methods for public usage
        public AllTypes()
        // constructor for default values
        {
            String s = "This is an array of chars";
            int i;
            this.fldInt = 123456789;
            this.fldDouble = 1.2E+21;
            this.fldString = "This is a string";
            this.fldChar = 'A';
            this.fldCharArr = s.ToCharArray();
            this.fldCharArr_EnglishAlpha = new char[26];
            // Codes 65 through 90 map to 'A' through 'Z', so the array holds the uppercase English
            // alphabet in order.
            for (i = 0; i < 26; i++) this.fldCharArr_EnglishAlpha[i] = Convert.ToChar(65 + i);
        }

        public string GetClassState()
        // describe the class state in detail
        {
            String l_msg = "Integer   : " + this.fldInt.ToString();
            // E, F and G format the same double in exponential, fixed-point and general notation;
            // the arrays are left out of the report.
            l_msg += "\nDouble (E): " + this.fldDouble.ToString("E");
            l_msg += "\nDouble (F): " + this.fldDouble.ToString("F");
            l_msg += "\nDouble (G): " + this.fldDouble.ToString("G");
            l_msg += "\nString    : " + this.fldString;
            l_msg += "\nChar      : " + this.fldChar.ToString();
            return l_msg;
        }

        // Data for public usage
        public int fldInt;
        public double fldDouble;
        public String fldString;
        /// <summary>
        /// The constructor never assigns this array, so it stays null until a caller sets it.
        /// </summary>
        public String[] fldStringArr;
        public char fldChar;
        public char[] fldCharArr;
        public char[] fldCharArr_EnglishAlpha;
    }
}
