/*
 * Holds two flat records, one for a credit grant and one for a credit transaction. Every property
 * is a settable string that defaults to an empty string, so an unset field reads as "" rather than
 * null.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalnoRel
{
    public class CreditsGrantRow
    {
        public string Type { get; set; } = "";
        public string Remaining { get; set; } = "";
        public string Budget { get; set; } = "";
        public string Expires { get; set; } = "";
    }

    public class CreditsTransactionRow
    {
        public string Date { get; set; } = "";
        public string Turns { get; set; } = "";
        public string Cost { get; set; } = "";
        public string User { get; set; } = "";
    }
}
