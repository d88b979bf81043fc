/*
 * Sort kinds, built-in or custom, and value kinds: Auto, String, Numeric.
 */
using System;
using System.Windows.Forms;
using MBXU;
namespace ZalreRio.Core
{
    public enum SortKind { Builtin, Custom }
    public enum SortValueKind { Auto, String, Numeric }
}
