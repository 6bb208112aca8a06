/*
 * One operation value, Operation, which is 0, the default.
 */
namespace Server76.Common.Common;

public enum WorkshopReceipt_Operation : int
{
    Operation
}
