/*
 * Contract for checking for orphaned processes and killing them, returning an int count.
 */
namespace BwSDKHelper.Process;

public interface IOrphanProcessCleaner
{
    bool HasOrphanedProcesses();
    
    int KillOrphanedProcesses();
}
