/*
 * Deletes subscribed categories named with the wizard's binary prefix plus a preset category name
 * that hold 9 to 11 newsgroups. It runs only while a config flag says it hasn't run yet.
 */
using System;
using System.Collections.Generic;

namespace NntpApp.nntp.server
{
    public static class SystemCategoryUtil
    {
        public static void DeleteOldNewsgroupWizardCategories()
        {
            // The exception is caught before the flag is set and saved, so the cleanup is tried at
            // most once, even if it fails.
            if (AppConfig.Instance.GetDeletedNewsgroupCategories())
                return;

            try
            {
                NntpApp.util.XResource res = new NntpApp.util.XResource("Newsgroup Wizard");
                NntpApp.util.Set<string> names = new NntpApp.util.Set<string>();
                foreach (PresetGroupCategory cat in PresetGroupCategory.AllBinary)
                {
                    string catName = res["prefix_binary"] + " " + cat.Name;
                    names.Add(catName);
                }

                foreach (NewsgroupList.Category cat in NewsgroupList.Subscribed.CategoriesUnfiltered)
                {
                    if (!names.Contains(cat.Name))
                        continue;

                    List<Newsgroup> ngs = NewsgroupList.Subscribed.GetNewsgroupsForCategory(cat);
                    // Only categories holding 9 to 11 newsgroups are removed; a matching name with
                    // any other count is kept.
                    if (ngs.Count >= 9 && ngs.Count <= 11)
                    {
                        AppLog.Log("Removing old newsgroup wizard category: " + cat.Name);
                        NewsgroupList.Subscribed.RemoveCategory(cat);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Log(ex);
            }

            AppConfig.Instance.SetDeletedNewsgroupCategories(true);
            AppConfig.Instance.Save();
        }
    }
}
