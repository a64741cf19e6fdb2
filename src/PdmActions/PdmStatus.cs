/*
 * Integer codes for an item's PDM presence or pending delete or move.
 */
namespace PwbServerAddin.PdmActions
{
    internal enum PdmStatus : int
    {
        NOT_IN_PDM = 0,
        NEW_IN_TRANSACTION = 1,
        EXISTING = 2,
        TO_BE_DELETED = 3,
        TO_BE_MOVED = 4
    }
}
