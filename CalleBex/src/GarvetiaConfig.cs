/*
 * Holds settings shared across the whole add-in as static members: product name and version,
 * links, database connection values and the identity of its data-storage schema. It also defines
 * file locations under a fixed folder, the active model name and the gutter highlight styling.
 * Most values are constants; the few non-const statics can change while the add-in runs.
 */
using System;
using DrateNex;

namespace CalleBex
{
    /// <summary>
    /// Settings for Garvetia add-in.
    /// </summary>
    public static partial class GarvetiaConfig
    {

        public const string Version = "3.13";
        /// <summary>
        /// A mutable static field, unlike the constants around it, so code can change it while
        /// running.
        /// </summary>
        public static bool IsDevelopment = true;
        public const string SupportEmail = "support@gutter-vendor.example";
        public const string AddonName = "Garvetia - Taksluk";
        public const string UpdateLink = "https://www.gutter-vendor.example/download";
        public const string SupportPageLink = "https://www.gutter-vendor.example/support";
        public const string CalculatorLink = "https://www.gutter-vendor.example/calculator";

        // SQL Server connection settings
        public const string SqlServer = "sqlserver.example";
        public const string SqlDatabase = "grovikdb";
        public const string SqlUser = "<SQL_USER>";
        public const string SqlPassword = "<SQL_PASSWORD>";
        public static string Language = "EN"; 
        // Data Storage Schema Constants
        public const string SchemaGuid = "a1b2c3d4-e5f6-7890-abcd-ef1234567890";
        public const string SchemaName = "GarvetiaGutterData"; 
        public const string Vendor = "Garvetia";

        /// <summary>
        /// The first four paths are built from ConfigDir, but UserDetailsExcelPath,
        /// InstallationKeyPath and BackupDir repeat the folder literally and do not follow a change
        /// to ConfigDir.
        /// </summary>
        public static readonly string ConfigDir = @"C:\Revit_Addin\SourceAPI";
        public static readonly string ProExcelFilePath = ConfigDir + @"\ProVersion.xlsx";
        public static readonly string PriceListExcelPath = ConfigDir + @"\GarvetiaPlaterMur.xlsx";
        public static readonly string LogFilePath = ConfigDir + @"\ErrorLog.txt";
        public static readonly string UserDetailsExcelPath = @"C:\Revit_Addin\SourceAPI\UserDetails.xlsx";
        public static readonly string InstallationKeyPath = @"C:\Revit_Addin\SourceAPI\InstallationKey.dat";
        public static readonly string BackupDir = @"C:\Revit_Addin\Var_modell_backup";
        public static readonly string UserDetailsWordPath = ConfigDir + @"\UserDetails.docx";

        public static string ActiveModelName { get; set; } = "Unknown Model";
        /// <summary>
        /// Three-argument FromArgb gives an opaque colour. Both fields are mutable, so any change
        /// affects later highlights.
        /// </summary>
        public static System.Drawing.Color GutterHighlightColor = System.Drawing.Color.FromArgb(255, 127, 80);
        public static float GutterHighlightWeight = 2.5f;

        /// <summary>
        /// Ignores doc and returns the same PriceListExcelPath for every document.
        /// </summary>
        public static string GetActivePriceListPath(Autodesk.Revit.DB.Document doc)
        {
            return PriceListExcelPath;
        }
    }
}
