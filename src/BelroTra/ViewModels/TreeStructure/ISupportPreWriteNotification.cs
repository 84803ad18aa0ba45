/*
 * Lets an object be notified just before it is written.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface ISupportPreWriteNotification
{
    void PreWriteNotification();
}
