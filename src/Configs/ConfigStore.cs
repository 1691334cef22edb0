using System;
using System.Configuration;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Lleap.Common.Configs
{
    /// <summary>
    /// Builds settings objects from the appSettings of a configuration: each property of the
    /// interface T reads the key of its own name. The settings built here are folders, so a
    /// relative value resolves against the base folder.
    /// </summary>
    public class ConfigStore
    {
        private readonly string configFile;
        private readonly string baseFolder;

        /// <param name="configFile">Configuration file to read; null for the program's own configuration.</param>
        /// <param name="baseFolder">Folder that relative values resolve against; null for the program's own folder.</param>
        public ConfigStore(string configFile, string baseFolder)
        {
            this.configFile = configFile;
            this.baseFolder = baseFolder ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        public T Build<T>()
        {
            return (T)new SettingsProxy(typeof(T), this).GetTransparentProxy();
        }

        private string Get(string key)
        {
            string value;
            if (configFile == null)
            {
                value = ConfigurationManager.AppSettings.Get(key);
            }
            else
            {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = configFile };
                KeyValueConfigurationElement setting = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[key];
                value = setting?.Value;
            }
            return value == null ? null : Path.Combine(baseFolder, value);
        }

        /// <summary>
        /// Answers each property getter of T (get_Name) with the store's value for Name.
        /// </summary>
        private class SettingsProxy : RealProxy
        {
            private readonly ConfigStore store;

            public SettingsProxy(Type type, ConfigStore store) : base(type)
            {
                this.store = store;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                string value = store.Get(call.MethodName.Substring("get_".Length));
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
