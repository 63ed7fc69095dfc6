/*
 * Holds one parsed vCard line with its parameters and flags, plus the exception raised after a
 * multi-card file is split.
 */
using System;
using System.Collections.Generic;


namespace RalleRio.Contact
{
    public class VCardItem
    {
        public string Name;
        public string Value;
        public List<VCardParameter> Parameters = new List<VCardParameter>();
        public bool Known;
        public bool Binary;
    }

    public class FileSplitException : Exception
    {
        public FileSplitException()
        {
        }
    }
}
