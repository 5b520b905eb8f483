/*
 * Finds the client's installer folder and returns it, moving the old-named folder into place when
 * only that one exists.
 */
using System.IO;

namespace GaldaDex.Services;

public static class AddonsPathService
{
 /// <summary>
 /// The link checks run before the move, and CreateDirectory makes sure the returned folder exists.
 /// </summary>
 public static string Resolve(string gameRoot){var root=Path.GetFullPath(gameRoot);CrashReportCleanup.NoLinks(root);var addons=PathGuard.ResolveInside(root,"Addons");var legacy=PathGuard.ResolveInside(root,"Drivers c++");CrashReportCleanup.NoLinks(addons);CrashReportCleanup.NoLinks(legacy);if(!Directory.Exists(addons)&&Directory.Exists(legacy))Directory.Move(legacy,addons);Directory.CreateDirectory(addons);return addons;}
}
