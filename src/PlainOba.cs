/*
 * A plain settings holder with two strings naming an assembly and a type, and two flags; it has no
 * logic, and every property starts as null or false.
 */
using System;

namespace obaframework
{
    public class PlainOba
    {
        public PlainOba()
        {
        }
        public String AssemblyName
        {
            get;
            set;
        }
        public String ClassTypeName
        {
            get;
            set;
        }
        public Boolean IsValid
        {
            get;
            set;
        }
        public Boolean NoRestartAfterCrash
        {
            get;
            set;
        }
    }
}
