/*
 * Integer codes for transaction outcome: success, failure, session timeout, working, user cancel.
 */
using Aras.IOM;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    internal enum TransactionStatus : int
    {
        SUCCEEDED = 0,
        FAILED = 1,
        FAILED_SESSIONTIMEOUT = 2,
        WORKING = 3,
        CANCELLED_BY_USER = 4
    }
}
