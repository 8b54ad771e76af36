/*
 * Holds the ModuleStartup class, which declares no members and does nothing.
 */
namespace SecsStartup
{
    class ModuleStartup
    {
    }
}
