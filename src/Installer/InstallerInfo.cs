/*
 * Stores and reads a product's install directory as the "Home" value under
 * HKLM\SOFTWARE\<product>, through one shared instance. GetBaseKey opens the registry view that
 * matches the operating system's bitness, so 32-bit and 64-bit processes reach the same key.
 * GetInstallPath falls back to the Wow6432Node location when the direct key is missing.
 */
using System;
using Microsoft.Win32;

namespace Aggregator.Agent.Core.Installer
{
    public class InstallerInfo
    {
        private const String HomeKey = "Home";

        private static readonly InstallerInfo info = new InstallerInfo();

        private InstallerInfo()
        {
        }

        public static InstallerInfo Instance
        {
            get { return info; }
        }

        /// <summary>
        /// DeleteSubKey throws when the key is missing or still has subkeys, and both cases return
        /// false.
        /// </summary>
        public bool RemoveKey(String product)
        {
            using (var regKey = GetBaseKey())
            {
                var key = @"SOFTWARE\" + product;
                try
                {
                    regKey.DeleteSubKey(key);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// A missing product key is created. Only a failure to write the value is logged and turned
        /// into false; exceptions from opening or creating the key reach the caller.
        /// </summary>
        public bool SetHomeKey(string installPath, String product, AbstractInstallLog log)
        {
            using (var regKey = GetBaseKey())
            {
                var key = String.Format(@"SOFTWARE\{0}", product);
                var writeKey = regKey.OpenSubKey(key, true);
                if (writeKey == null)
                {
                    writeKey = regKey.CreateSubKey(key);
                }
                try
                {
                    writeKey.SetValue(InstallerInfo.HomeKey, installPath);
                }
                catch (Exception ex)
                {
                    log.Log("Unable to set registry key '{0}' to '{1}': {2}", key, installPath, ex.Message);
                    return false;
                }
                finally
                {
                    if (writeKey != null)
                    {
                        writeKey.Dispose();
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Returns null when neither location has the key, or when reading fails; a Home value that
        /// is not a string fails the cast and also gives null.
        /// </summary>
        public string GetInstallPath(string product)
        {
            String val = null;
            using (var regKey = GetBaseKey())
            {
                RegistryKey key = null;
                try
                {
                    key = regKey.OpenSubKey(@"SOFTWARE\" + product);
                    if (key != null)
                    {
                        val = (String)key.GetValue(HomeKey);
                    }
                    else
                    {
                        key = regKey.OpenSubKey(@"SOFTWARE\Wow6432Node\" + product);
                        if (key != null)
                        {
                            val = (String)key.GetValue(HomeKey);
                        }
                    }
                    return val;
                }
                catch
                {
                    val = null;
                }
                finally
                {
                    if (key != null)
                    {
                        key.Dispose();
                    }
                }
                return val;
            }
        }

        private RegistryKey GetBaseKey()
        {
            return RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
