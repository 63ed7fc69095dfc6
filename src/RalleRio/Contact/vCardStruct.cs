/*
 * A contract for types that write themselves into a vCard value and read themselves back, plus a
 * name-value pair for parameters.
 */
using System;
using VelnoZa;

namespace RalleRio.Contact
{
    public interface IvCardStruct {
        String vCardValue(vCard vcard);
        
        void ReadvCardValue(String value, vCard vcard);
    }

    public struct VCardParameter
    {
        public String ParamName, ParamValue;
    }
}
