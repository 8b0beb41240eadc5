// STAND-IN: the hidden strings of TotalcoinEmailParser (its regexes, status words and provider
// name). They are hidden from a reader in the source and are not restored here: every member
// throws, so the parser fails on use.
using System;

namespace ma
{
    public static class qn
    {
        private const string Hidden = "Los textos de TotalcoinEmailParser están ocultos y no se restauran.";

        public static string Cq()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string Cw()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string Gh()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string I()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string KA()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string KB()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string Ka()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string Kb()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string N()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string eU()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string ih()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jU()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jV()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jW()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jX()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jY()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jZ()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string ju()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jv()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jw()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jx()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jy()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string jz()
        {
            throw new NotSupportedException(Hidden);
        }

        public static string w()
        {
            throw new NotSupportedException(Hidden);
        }
    }
}
