namespace Jellyfish_Connect.Properties
{
    /// <summary>
    /// User-scoped settings, saved per user by the framework's settings provider.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string authUsers
        {
            get
            {
                return ((string)(this["authUsers"]));
            }
            set
            {
                this["authUsers"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string autoMount
        {
            get
            {
                return ((string)(this["autoMount"]));
            }
            set
            {
                this["autoMount"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pinnedShares
        {
            get
            {
                return ((string)(this["pinnedShares"]));
            }
            set
            {
                this["pinnedShares"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string serverIpAddressOverride
        {
            get
            {
                return ((string)(this["serverIpAddressOverride"]));
            }
            set
            {
                this["serverIpAddressOverride"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string serverIdOverride
        {
            get
            {
                return ((string)(this["serverIdOverride"]));
            }
            set
            {
                this["serverIdOverride"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string serverIpIdOverrideType
        {
            get
            {
                return ((string)(this["serverIpIdOverrideType"]));
            }
            set
            {
                this["serverIpIdOverrideType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string netmaskOverride
        {
            get
            {
                return ((string)(this["netmaskOverride"]));
            }
            set
            {
                this["netmaskOverride"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string networkInterfaceType
        {
            get
            {
                return ((string)(this["networkInterfaceType"]));
            }
            set
            {
                this["networkInterfaceType"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string connectedServerIp
        {
            get
            {
                return ((string)(this["connectedServerIp"]));
            }
            set
            {
                this["connectedServerIp"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string zeroTierNetworkId
        {
            get
            {
                return ((string)(this["zeroTierNetworkId"]));
            }
            set
            {
                this["zeroTierNetworkId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool startupWithAutomount
        {
            get
            {
                return ((bool)(this["startupWithAutomount"]));
            }
            set
            {
                this["startupWithAutomount"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool launchOnStartup
        {
            get
            {
                return ((bool)(this["launchOnStartup"]));
            }
            set
            {
                this["launchOnStartup"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool smbOn
        {
            get
            {
                return ((bool)(this["smbOn"]));
            }
            set
            {
                this["smbOn"] = value;
            }
        }
    }
}
