/*
 * Gathers Type objects in a static list shared by all callers, then hands them over in a batch
 * that empties the list.
 */
using System;
using System.Collections;

namespace TestComplete
{
    public class UnitTesting
    {



        static ArrayList UnitTestTypes = new ArrayList();

        public static void AddClasses(Type[] TypesArr)
        {
            for (int i = 0; i < TypesArr.Length; i++)
            {
                UnitTestTypes.Add(TypesArr[i]);
            }
        }

        public static void ReadClsToUnitTesting(ArrayList TypesArrList)
        {
            for (int i = 0; i < UnitTestTypes.Count; i++)
            {
                TypesArrList.Add(UnitTestTypes[i]);
            }
            // Emptying the list here means a second call adds nothing unless AddClasses runs again
            // in between.
            UnitTestTypes.Clear();
        }



    }
}
