using System.Diagnostics;
using System.Reflection;

namespace Siemens.Welrator.Hmi.Utah
{
    /// <summary>
    /// Central registry paths, names and app setting keys. All registry paths are built from
    /// registrySiemensFolder.
    /// </summary>
    static internal class WinCCConfiguration
    {
        /// <summary>
        /// Public const values are compiled into calling assemblies, so changing this one needs
        /// those callers rebuilt. The same applies to RegProductDefaultVersion.
        /// </summary>
        public const string VersionTypeWinCCFlexible = "B";

        private const string versionIndependentName = "WELRATOR WinCC flexible";

        private const string registryKeyNameWinCCFlexible = "WinCC flexible 2008";
        private const string registryKeyNameWinCCFlexibleVersionIndependent = "WELRATOR WinCC flexible";
        private const string registryKeyNameWinCCFlexibleMicro = "WinCC flexible 2008 Micro";

        private const string copyRight = "Copyright © 2004-2012, Siemens AG. All rights reserved.";

        private const string registryKeyAutSW = "AutSW";
        private const string nameOfCacheFolder = "Caches";

        /// <summary>
        /// Every registry path property concatenates this value. For example, RegistryKeyPathStep7
        /// gives "SOFTWARE\SIEMENS\STEP7".
        /// </summary>
        private static string registrySiemensFolder = @"SOFTWARE\SIEMENS";

		private const string step7SubKey = @"STEP7";
		private const string step7VersionEntry = "STEP7_Version";

		/// <summary>
		/// Static field initializers run in textual order, before the static constructor. This one
		/// calls a getter that reads registrySiemensFolder, so that field must stay declared above.
		/// The result is "SOFTWARE\SIEMENS\SIMATIC WinCC flexible\1.4\LanguageSettings". If the
		/// folder were still null, the path would start with "\SIMATIC".
		/// </summary>
		public static string RegKeyCurrentUserLanguageSettings = RegistryKeyPathWinCCFlexibleVersionIndependent + @"\1.4\LanguageSettings";
		public static string RegValCurrentUserLanguage = "UserDefinedLanguage";
		public static string RegValCurrentUserLanguageStep7Integrated = "UserDefinedLanguageStep7Integrated";
		public static string RegValCurrentUserExplicitSetLanguageStandAlone = "UserExplicitSetLanguageStandalone";
		public static string RegValCurrentUserLastEdition = "LastEdition";

		/// <summary>
		/// Resolves to "SOFTWARE\SIEMENS\AutSW\WinCC flexible 2008". Like the line above, it
		/// depends on initializer order.
		/// </summary>
		public static string RegKeyLocalMachineWinCCflexible2007 = RegistryKeyPathWinCCFlexibleAutSW;
		public static string RegValLocalMachineInstalledLanguages = "InstalledLanguages";
		public static string RegValLocalMachineStartLanguage = "StartLanguage";
		public static string RegValLocalMachineEdition = "EditionSelection";
        public static string RegValLocalMachineInstallationStatus = "InstallationStatus";
        public static string RegValLocalMachineOnlineHelpInstallationStatus = "Help";
		public static string RegValLocalMachineProAgentInstallationStatus = "ProAgent";

        public const string RegProductDefaultVersion = "V1.4SP1";
        public static string ProAgentDisplayName = "ProAgent";

		/// <summary>
		/// Gets the copy right description.
		/// </summary>
		/// <value>The copy right.</value>
		/// <remarks> embedded in the source code, exception: version information.</remarks>
		public static string CopyRight
		{
			get { return copyRight; }
		}

		/// <summary>
		/// Gets the name of WinCCFlexible without the version suffix. 
		/// </summary>
		/// <value>This name shall only be used for register dependencies (registry key: WELRATOR WinCC Flexible)
		/// and for the winccflexible control panel.</value>
		public static string VersionIndependentName
		{
			get { return versionIndependentName; }
		}

		private static string winCCFlexibleCurrentVersion = null;
		/// <summary>
		/// Gets the WinCC flexible current version.
		/// </summary>
		/// <value>The windows CC flexible current version.</value>
		public static string WinCCFlexibleCurrentVersion
		{
			get 
			{ 
				return winCCFlexibleCurrentVersion;
			}
		}



        private static AssemblyProductAttribute product;

        /// <summary>
        /// The executing assembly must carry an AssemblyProductAttribute. Otherwise product is
        /// null, the constructor throws, and every later use of this class raises
        /// TypeInitializationException.
        /// </summary>
        static WinCCConfiguration()
        {
            product = (AssemblyProductAttribute)GetAssemblyAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
            winCCFlexibleCurrentVersion = null;
            winCCFlexibleCurrentVersion = product.Product;

        }

        /// <summary>
        /// Returns the first attribute assignable to attrType, so subclasses also match. Returns
        /// null when none is found.
        /// </summary>
        private static object GetAssemblyAttribute(Assembly assembly, System.Type attrType)
        {
            foreach (object o in assembly.GetCustomAttributes(false))
            {
                if (attrType.IsAssignableFrom(o.GetType()))
                    return o;
            }
            return null;
        }

		/// <summary>
		/// Gets the name of the winccflexible registry key for a given version.
		/// </summary>
		/// <value>The name of the registry key.</value>
		public static string RegistryKeyNameWinCCFlexible
		{
			get { return registryKeyNameWinCCFlexible; }
		}

		public static string RegistryKeyNameWinCCFlexibleMicro
		{
			get { return registryKeyNameWinCCFlexibleMicro; }
		}

		/// <summary>
		/// Gets the registry siemens folder.
		/// </summary>
		/// <value>The registry siemens folder.</value>
		public static string RegistrySiemensFolder
		{
			get { return registrySiemensFolder; }
		}

		public static string RegistryKeyPathWinCCFlexibleAutSW
		{
			// The "AutSW" segment is a literal here, so changing registryKeyAutSW does not affect
			// this path.
			get { return registrySiemensFolder + @"\AutSW\WinCC flexible 2008"; }
		}

		public static string RegistryKeyPathAutSW
		{
			get { return registrySiemensFolder + @"\" + registryKeyAutSW; }
		}

		/// <summary>
		/// Gets the registry key path for the subkey "WELRATOR WinCC flexible" in current machine
		/// without version independent suffix.
		/// </summary>
		/// <value>The registry key path.</value>
		public static string RegistryKeyPathWinCCFlexibleVersionIndependent
		{
			get { return registrySiemensFolder + @"\SIMATIC WinCC flexible"; }
		}

        public static string RegistryKeyPathWinCCFlexible
        {
            get { return registrySiemensFolder + @"\WinCC flexible 2008"; }
        }

		/// <summary>
		/// Gets the registry key path for the subkey "STEP7" in current machine
		/// </summary>
		/// <value>The registry key path.</value>
		public static string RegistryKeyPathStep7
		{
			get { return registrySiemensFolder + @"\" + step7SubKey; }
		}

		/// <summary>
		/// Gets the name of the subkey in current machine registry that holds the step 7 version information
		/// </summary>
		public static string RegistryEntryStep7Version
		{
			get { return step7VersionEntry; }
		}

		/// <summary>
		/// Gets the name of the WinCCflexible cache folder without the versions
		/// </summary>
		/// <value>The name of the sub folder caches.</value>
		public static string SubFolderCaches
		{
			get { return nameOfCacheFolder; }
		}

	/// <summary>
	/// Trace Registry keys
	/// </summary>
	/// 
	private static string regKeyTraceRegistryPath = RegistryKeyPathWinCCFlexibleVersionIndependent + @"\1.4\Trace";
	/// <summary>
	/// Resolves to "SOFTWARE\SIEMENS\SIMATIC WinCC flexible\1.4\Trace".
	/// </summary>
	public static string RegKeyTraceRegistryPath {
		get { return regKeyTraceRegistryPath; } 
	}

	private static string regKeyAssembliesRegistryPath = RegistryKeyPathWinCCFlexibleVersionIndependent + @"\1.4\Trace\Assemblies";
	public static string RegKeyAssembliesRegistryPath {
		get { return regKeyAssembliesRegistryPath; } 

	}
	/// <summary>
	/// Resolves to "SOFTWARE\SIEMENS\SIMATIC WinCC flexible\1.4", which is the parent of the Trace
	/// and LanguageSettings keys.
	/// </summary>
	private static string regKey_UtahProgramRegistryPath = RegistryKeyPathWinCCFlexibleVersionIndependent + @"\1.4";
	public static string RegKey_UtahProgramRegistryPath {
		get { return regKey_UtahProgramRegistryPath; }
	}


	#region MODULE SPECIFIC CONSTANTS AND SETTINGS
	// module AppSettingsKeys

	public static string AppSettingKey_Edition { get { return "Edition"; } }
	public static string AppSettingKey_AllowHmiGarbageCollectorTest { get { return "AllowHmiGarbageCollectorTest"; } }
	public static string AppSettingKey_ES2RT_SaveOnDemandThreshold { get { return "ES2RT_SaveOnDemandThreshold"; } }
	public static string AppSettingKey_CBA_ComMerger { get { return "CBA.ComMerger"; } }
	public static string AppSettingKey_AllowHmiObjectExplorer { get { return "AllowHmiObjectExplorer"; } }
	public static string AppSettingKey_AllowHmiDataAccessDump { get { return "AllowHmiDataAccessDump"; } }
	public static string AppSettingKey_HmiDataAccess_DumpObjects { get { return "HmiDataAccess.DumpObjects"; } }
	public static string AppSettingKey_HmiDataAccess_DumpLoadedCons { get { return "HmiDataAccess.DumpLoadedCons"; } }
	public static string AppSettingKey_HmiDataAccess_DumpQueryResults { get { return "HmiDataAccess.DumpQueryResults"; } }
	public static string AppSettingKey_AllowHmiObjectCollectionDump { get { return "AllowHmiObjectCollectionDump"; } }
	public static string AppSettingKey_AllowEventMulticasterDump { get { return "AllowEventMulticasterDump"; } }
	public static string AppSettingKey_EventMulticaster_DumpListeners { get { return "EventMulticaster.DumpListeners"; } }
	public static string AppSettingKey_BackgroundCompile_DeltaSteps { get { return "BackgroundCompile_DeltaSteps"; } }
	public static string AppSettingKey_EnableSmartStart { get { return "EnableSmartStart"; } }
	public static string AppSettingKey_EnableSimotionTOExtender { get { return "EnableSimotionTOExtender"; } }
	/// <summary>
	/// Lookups use the returned string, which carries a "Key" prefix the property name lacks.
	/// </summary>
	public static string AppSettingKey_EnableChangeLogSilent { get { return "KeyEnableChangeLogSilent"; } }
	public static string AppSettingKey_GMFP2 { get { return "GMFP2"; } }
	public static string AppSettingKey_LoopBreakerEnabled { get { return "LoopBreakerEnabled"; } }
	public static string AppSettingKey_NoInitialProAgentSync { get { return "NoInitialProAgentSync"; } }
	public static string AppSettingKey_BitmapDuplication { get { return "BitmapDuplication"; } }
	public static string AppSettingKey_DisableBitmapsToSmallestPixelFormat { get { return "DisableBitmapsToSmallestPixelFormat"; } }
	public static string AppSettingKey_NewImageMaxSizeMode { get { return "NewImageMaxSizeMode"; } }
	public static string AppSettingKey_DisableInitialProAgentMessageSync { get { return "DisableInitialProAgentMessageSync"; } }



	#endregion
}
}
