/*
 * Orders strings by their ordinal character codes, ignoring culture and case rules.
 */
using System.Collections.Generic;

namespace Core
{
    class ParamComparer : IComparer<string>
    {
        public int Compare(string p1, string p2) 
        { 
            return string.CompareOrdinal(p1, p2); 
        }
    }
}
