/*
 * Declares a three-member enumeration whose values are Verifying, Successful and Failed.
 */
namespace ObvoVo.Helper
{
    public enum FileTransferStatus
    {
        Verifying,
        Successful,
        Failed
    }
}
