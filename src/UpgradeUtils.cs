/*
 * Moves a product's old data folder into the shared data directory during an upgrade, then prunes
 * parent folders that are left empty. The old location is derived from
 * RootProperties.DataDirectory, so root properties must be loaded before the call.
 */
using System;
using System.IO;
using CommonDotNET;
using CommonConfig;

namespace ZANG_Common
{
   public static class UpgradeUtils
   {
      public static void UpgradeProductDataToCommonData(string productName)
      {
         DirectoryInfo newDataDir = new DirectoryInfo(RootProperties.DataDirectory);
         // Example: with DataDirectory C:\A\B\C\D, three Parent steps reach C:\A, so the old
         // folder is C:\A\<productName>\Data.
         DirectoryInfo oldDataDir = new DirectoryInfo(Path.Combine(
            Path.Combine(newDataDir.Parent.Parent.Parent.FullName, productName), "Data"));

         Logger.Info("Upgrading old data, if available at " + oldDataDir.FullName);
         if (UpgradeData(oldDataDir))
         {
            Logger.Info("Upgrading old data completed successfully");
         }
      
      }

      private static bool UpgradeData(DirectoryInfo oldDataDir)
      {
         if (oldDataDir.Exists)
         {
            Logger.Event("Old data directory detected at " + oldDataDir.FullName +
               ", moving files to " + RootProperties.DataDirectory);

            // Files already in the target are overwritten. The method returns false both when the
            // old folder is missing and when the copy fails.
            if (OSUtils.CopyDir(oldDataDir, new DirectoryInfo(RootProperties.DataDirectory), overrideIfExists: true, preserveCreationTime: false))
            {
               // delete the directory
               OSUtils.SafeDelete(oldDataDir, recursive: true);

               DirectoryInfo upgradeRoot = new DirectoryInfo(RootProperties.DataDirectory).Parent.Parent.Parent;
               if (OSUtils.IsChildDirectoryOf(oldDataDir.Parent, upgradeRoot))
               {
                  // Walks up from the old folder's parent, deleting each folder only if it is
                  // empty, and stops at the upgrade root. In the example, only C:\A\<productName>
                  // is tried.
                  for (DirectoryInfo current = oldDataDir.Parent; !current.FullName.Equals(upgradeRoot.FullName); current = current.Parent)
                  {
                     OSUtils.SafeDelete(current, recursive: false); // deletes if its empty only
                  }
               }

               return true;
            }
         }

         Logger.Event("Old data directory not found at " + oldDataDir.FullName + ", nothing to move.");

         return false;
      }
   }
}
