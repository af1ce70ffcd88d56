/*
 * A three-valued flag; a new field of this type defaults to UnknownState.
 */
namespace System
{
    public enum TriState
    {
        UnknownState,
        TrueState,
        FalseState
    }
}
