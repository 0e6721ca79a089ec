/*
 * Manages ICompilerPlugin plugins whose list is kept in CompilerPlugins.dat beside the running
 * assembly. The base manager gets one CompilerPluginElement per plugin file through
 * CreatePluginElement.
 */
using System.IO;
using System.Reflection;
using DreamShield.Extentions.Collection;
using DreamShield.Data;

namespace DorreTix.Plugins
{
    public class CompilerPluginsManager : BasePluginsManager<ICompilerPlugin>
    {
        public CompilerPluginsManager(): base(CreatePluginsCollection())
        {
        }
        private static BasePluginsCollection CreatePluginsCollection()
        {
            // The path is built from the executing assembly's directory, not the current
            // directory.
            return new BasePluginsCollection(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+Path.DirectorySeparatorChar+"CompilerPlugins.dat", true);
        }
        ~CompilerPluginsManager()
        {
        }
        protected override BasePluginElement<ICompilerPlugin> CreatePluginElement(string file)
        {
            return new CompilerPluginElement(file);
        }
    }
}
