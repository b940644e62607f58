/*
 * Declares two interfaces: one whose LoadModule returns an IEnumerator for a given
 * LoadModuleContext, and one exposing two boolean settings.
 */
using System.Collections;

namespace Chimera.Unity
{
    public interface ILoadableModuleWithSettings
    {
        bool blockNewModulesUntilDone { get; }
        bool waitForNoModulesBeforeStarting { get; }
    }

    public interface ILoadableModule
    {
        IEnumerator LoadModule(LoadModuleContext context);
    }
}
