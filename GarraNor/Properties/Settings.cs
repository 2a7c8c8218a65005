/*
 * Two per-user strings, email and FirstName, both empty until they are set and persisted through
 * ApplicationSettingsBase. Default is one synchronized instance that the whole process shares.
 * Changes reach disk only when Save, inherited from the base class, is called.
 */
namespace GarraNor.Properties
{
    using System.Configuration;

    /// <summary>
    /// The signed-in ZalneRio user, saved per machine user by Login.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string email
        {
            get { return (string)this["email"]; }
            set { this["email"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FirstName
        {
            get { return (string)this["FirstName"]; }
            set { this["FirstName"] = value; }
        }
    }
}
