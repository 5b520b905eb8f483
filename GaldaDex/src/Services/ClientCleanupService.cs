/*
 * Moves known leftover files out of a game install into a per-install backup folder, and only when
 * the install passes its checks and no game process is running. TryRun joins the three rule tables
 * and calls AddonsPathService.Resolve when it is allowed to. It then calls Run and swallows every
 * exception. Run puts both folders in canonical form and checks them, then handles each rule in
 * turn: it resolves the path, refuses reparse points, checks attributes and the optional SHA-256,
 * writes a JSON record and moves the file into a new batch folder. The running check is polled
 * between steps, so the sweep stops as soon as the game starts.
 */
namespace GaldaDex.Services;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

public static class ClientCleanupService
{
 /// <summary>
 /// Path is relative to the game root and uses forward slashes. An empty Sha256 matches any
 /// content; otherwise the file must hash to exactly this value, compared in lower case.
 /// </summary>
 public sealed record Rule(string Path, string Sha256 = "");

 // Authoring-only exact files; unmodified copies are quarantined, modified files remain.
 public static readonly Rule[] AuthoringRules = [
  new("Data/Interface/MiningPickaxeIcons/mining_pickaxes_preview.png","17fbaf499f1c9f393dd267ab4523121a1747a7d81f418dfe4217d39c5f006696"),
  new("Data/Interface/MiningPickaxeIcons/pickaxe_source_sheet.png","2e5327acc51c5aef546566e44a386ae0071808e656658a03f5d5e3bec13b4431"),
  new("Data/Interface/SkillClassArt/ExMage.calm-ui-preview.png","357e8d40f4427195045f751b1fa4ae9ff0599e4cb13097bc2d0da795e0bfc2ee"),
  new("Data/Interface/SkillClassArt/ExMage.png","7945198f78dad45fb95a70dabbfe585daf84f0a3a10526edb83cbdcd38af6015"),
  new("Data/Interface/SkillClassArt/ExMage.ui-preview.png","4ccd877dfff5ff05005c386d148aed314bb401b2c3ecca79a9926fe56ead0185"),
  new("Data/Interface/SkillClassArt/ExRogue.calm-ui-preview.png","cf723fad000984bd179c7f3abe6dc9d5ef421b88a1e23166e0eb5d4e0bf731fa"),
  new("Data/Interface/SkillClassArt/ExRogue.png","03e1cc45bb2779855cd109ddc518932219ee8a8c7eeaa3f8362881227232b60b"),
  new("Data/Interface/SkillClassArt/ExRogue.ui-preview.png","87783ccf6099e5ac07c0df7f3dcb49f36b6ce704d44256014a94b4454329509c"),
  new("Data/Interface/SkillClassArt/GENERATION_PROMPTS.md","2228e38fb1a0837cae1e6987ae652627840a1da080c41abb24839f19092d6b4d"),
  new("Data/Interface/SkillClassArt/Healer.calm-ui-preview.png","2824e9b44840b9ea0a7a247a7338b7d508497745395d859d97b1f38b03c9db76"),
  new("Data/Interface/SkillClassArt/Healer.png","65e44349ec680b86146ec6e7d0905dcdfabce740926e46b307287a4ad78fbd72"),
  new("Data/Interface/SkillClassArt/Healer.ui-preview.png","4eaf7aa852e9562d2723bfdc99e2eb7c6e3c07de8da1ee145cdd8040dc1dad89"),
  new("Data/Interface/SkillClassArt/Knight.calm-ui-preview.png","91fae23215932b1da7865cd5f896f477842c40e47588d937e8c11a5864df5729"),
  new("Data/Interface/SkillClassArt/Knight.png","139f51fb3cb5e09c10dfe40c999777b6728bc74b5f031d0e8794ca8e54d33445"),
  new("Data/Interface/SkillClassArt/Knight.ui-preview.png","32943a027a3484f820e180fde02badb193f787f6de1fdda40bd5d1284d189a85"),
  new("Data/Interface/SkillClassArt/Mage.calm-ui-preview.png","f69e78a993ed0f4206e18f80a2f3f75f24528605126fa8cf549dca388ae560d4"),
  new("Data/Interface/SkillClassArt/Mage.png","2d9f42f89b261677b5530e76ecab807919adfe623318ed8782617d6789dc80f5"),
  new("Data/Interface/SkillClassArt/Mage.ui-preview.png","ed956ee1a8ace951cfe8584e91110ca6edc10cee9041c5af3ec2440a343802d7"),
  new("Data/Interface/SkillClassArt/Mystic.calm-ui-preview.png","923593089c8979aeb55e09beb57a05e516db39a1a9121cb4b1fbfdbc01975062"),
  new("Data/Interface/SkillClassArt/Mystic.png","6cef5a250d2ce791f0f95b4250ddaae5cc03c8cd384666b8b9efd08caf331af2"),
  new("Data/Interface/SkillClassArt/Mystic.ui-preview.png","6ac78c465460fe78ae39d6b3f4b7be75deb1cbb78d26f71e2680b3d4640426b7"),
  new("Data/Interface/SkillClassArt/Rogue.calm-ui-preview.png","7f9629026cfc90f65c98b9673191278010527fdffb6c6945e924d872206e525e"),
  new("Data/Interface/SkillClassArt/Rogue.png","f8458ea29afed5a9343eb5b065c5588b75f2d749e7e7eef224fec88440ea8e6e"),
  new("Data/Interface/SkillClassArt/Rogue.ui-preview.png","4f41830a45a63e23c15d6e0a3f257b3ccc1f08c184de527e3c358c70d08bc9cf"),
  new("Data/Interface/SkillClassArt/Sorcerer.calm-ui-preview.png","99e5184d367b6491b66d1de6a945516b5437485479bc6ca3c5510177c55f335a"),
  new("Data/Interface/SkillClassArt/Sorcerer.png","e16604c1357a8efcaca9e4eba8ef89d8a698770fca435e27a25421d9439b7c8b"),
  new("Data/Interface/SkillClassArt/Sorcerer.ui-preview.png","14cdd4930fa6270515af36bc1cac9862dd39c9d357c313ed3a6e7d95cc813820"),
  new("Data/Interface/SkillClassArt/Titan.calm-ui-preview.png","51215396b60eec27861c1833aaa3df9a4078f10b7515dbef8a41c7ad2493626c"),
  new("Data/Interface/SkillClassArt/Titan.png","2ccbd11944eb65c7936abf0c729b3b45e801dc10311dff4ac7c4f3d92cf7f6b0"),
  new("Data/Interface/SkillClassArt/Titan.ui-preview.png","a5f310c079c6c14452db06b30018bb22d4d17e077d2b9768611c5c7a5a8d51bc"),
  new("Data/Interface/SkillReference/ExMage.atlas.png","09563ca320404289d9179548cdce81d39b50660728bcb7325ab8308446e4c480"),
  new("Data/Interface/SkillReference/ExMage.rgba.png","7a0e5431b1cecdf0c0628f1389112e5d852ea9b8235772f8246c493b6807214a"),
  new("Data/Interface/SkillReference/ExMage.source.png","0976bd176a7780a71a08a5845e1dcc941043529f1b6555a526958b26ef92003d"),
  new("Data/Interface/SkillReference/ExRogue.atlas.png","c204e9bf093718c9c59797994a70c8ab0da432a0e60d30be47d03a96eb55a9f4"),
  new("Data/Interface/SkillReference/ExRogue.rgba.png","6f911661281267a6f1bfccf775c28edb24e2301a2c774358b50a9921d361a604"),
  new("Data/Interface/SkillReference/ExRogue.source.png","4e45e5293855ce7e5b85de841b4aac0340562ebcb776f919d0e70d0c696ae8b9"),
  new("Data/Interface/SkillReference/Healer.atlas.png","6e3f48287272152ef1f296c0d1314e0fa01e7fd86f7e45418830eb128eac7e85"),
  new("Data/Interface/SkillReference/Healer.rgba.png","8dd2116335cfdd5ca112f44bc5d674d0220af4aec406b1c57b23b47116f00b75"),
  new("Data/Interface/SkillReference/Healer.source.png","4f65d1e0c9bfcae6670b15f3078a7da2a7b9b7419d182d8f0c83c89c1ade30a3"),
  new("Data/Interface/SkillReference/Knight.atlas.png","2b839ac771fef998f97c24089658d2a1c261ba63db226663124fd651e1920755"),
  new("Data/Interface/SkillReference/Knight.rgba.png","847e68ec240dccdb0900c70d338671357c4c7680057b03d9c88a3cd5ec6c1265"),
  new("Data/Interface/SkillReference/Knight.source.png","5970bca03b36d659425e5657a7f1ebabe92862d954da87df70bd3c99080a815a"),
  new("Data/Interface/SkillReference/Mage.atlas.png","1399e27b7b017551ce61e645d7862d4f4ed465591c461d18be88c1eccfc933fb"),
  new("Data/Interface/SkillReference/Mage.rgba.png","38e3d5a6b58e8f2ddf0955e1589abee52de8adf256047de18a189924fdeba707"),
  new("Data/Interface/SkillReference/Mage.source.png","8ed14e52693e3f256c85e28daecdfba6f5e12901aed67d6561d3d2c5feb16f2b"),
  new("Data/Interface/SkillReference/Mystic.atlas.png","73874798a6104e9d35295b4d15362b8ce8e0bdb1a0a2c718bcac443e7d5d30aa"),
  new("Data/Interface/SkillReference/Mystic.rgba.png","4f57498a5704129fd76e40c5820cf06e671839c0f8cd7e8980ca7a6d99413c73"),
  new("Data/Interface/SkillReference/Mystic.source.png","fe3518a6ae62b115c936a6a421dc507b2bd3542ce4c5096d7532c928a128a52b"),
  new("Data/Interface/SkillReference/prompts.md","223e534d588692c3814eb4f54fb618b76d31e5bddf87bf35dde87d88e8a59fe0"),
  new("Data/Interface/SkillReference/Rogue.atlas.png","fef6658fd61fc8d0b50b6bb0df5f752121c2ebbb7599181be5e1511e701761b2"),
  new("Data/Interface/SkillReference/Rogue.rgba.png","d9ac53e4c38555e67ce6332faf40ba9ea0d14f5dfe4244f718dfda6a0a5f7da6"),
  new("Data/Interface/SkillReference/Rogue.source.png","b2cf9e7534603462c2ae64ebd09a4e745f6e97ecd11243169aef6a968cf3d1d2"),
  new("Data/Interface/SkillReference/Sorcerer.atlas.png","8dd03ed09cd86f8dfd19b378ee6ace58242fe5250c35e4779b18cb47f6aac3d5"),
  new("Data/Interface/SkillReference/Sorcerer.rgba.png","3436439bb1a23fb3913fcbc2ff144509a619eb2cc7155e03e1526e80a772d225"),
  new("Data/Interface/SkillReference/Sorcerer.source.png","c50fcd7750c2c18d89b7f6ac60997e548f94ad3b356d64d4890cf8a13c49e369"),
  new("Data/Interface/SkillReference/Titan.atlas.png","1b41d91e7cd475f91bc0a54c237e27b0b959cbc3e1f54df1d8d7ddc310ef7864"),
  new("Data/Interface/SkillReference/Titan.rgba.png","b22cd59574c1700cb980146d95b0888c49b2f9dd6f09936a547ac57d1aaafe79"),
  new("Data/Interface/SkillReference/Titan.source.png","3dc30b66c5b687edfa145a67fad6b5d9ae912a0e29daf3bb5f38415d30822caa"),
  ];

 /// <summary>
 /// Entries without a hash are moved whatever they contain. The one hashed Bin/Local entry also
 /// needs its sibling copy under Local, as checked in Run.
 /// </summary>
 public static readonly Rule[] StartupRules = [
  new("Nksp.log"),
  new("skill-timing-client.log"),
  new("Bin/channel-reconnect-trace.log"),
  new("RELEASE_INFO.txt"),
  new("SHA256SUMS.txt"),
  new("CLIENT-RESOURCES.json"),
  new("Bin/Local/ru/String/strSkill_ru.lod","cac3120456c992ef98866b44c3990caba4e75100087aac06eb10bef6770c3195"),
  ];

 /// <summary>
 /// The same file set appears under two folder names with identical hashes, so whichever folder an
 /// install has is matched.
 /// </summary>
 public static readonly Rule[] LegacyAddonRules = [
  new("Addons/install_all.bat","492ee4c16ac45a5483088583c9caa08252d3a1bb3922dbbec834d61673538f17"),
  new("Addons/vcredist2005_x64.exe","0551a61c85b718e1fa015b0c3e3f4c4eea0637055536c00e7969286b4fa663e0"),
  new("Addons/vcredist2005_x86.exe","4ee4da0fe62d5fa1b5e80c6e6d88a4a2f8b3b140c35da51053d0d7b72a381d29"),
  new("Addons/vcredist2008_x64.exe","b811f2c047a3e828517c234bd4aa4883e1ec591d88fad21289ae68a6915a6665"),
  new("Addons/vcredist2008_x86.exe","6b3e4c51c6c0e5f68c8a72b497445af3dbf976394cbb62aa23569065c28deeb6"),
  new("Addons/vcredist2010_x64.exe","cc7ec044218c72a9a15fca2363baed8fc51095ee3b2a7593476771f9eba3d223"),
  new("Addons/vcredist2010_x86.exe","67313b3d1bc86e83091e8de22981f14968f1a7fb12eb7ad467754c40cd94cc3d"),
  new("Addons/vcredist2012_x64.exe","681be3e5ba9fd3da02c09d7e565adfa078640ed66a0d58583efad2c1e3cc4064"),
  new("Addons/vcredist2012_x86.exe","b924ad8062eaf4e70437c8be50fa612162795ff0839479546ce907ffa8d6e386"),
  new("Addons/vcredist2013_x64.exe","a4bba7701e355ae29c403431f871a537897c363e215cafe706615e270984f17c"),
  new("Addons/vcredist2013_x86.exe","53b605d1100ab0a88b867447bbf9274b5938125024ba01f5105a9e178a3dcdbd"),
  new("Addons/vcredist2015_2017_2019_2022_x64.exe","cc0ff0eb1dc3f5188ae6300faef32bf5beeba4bdd6e8e445a9184072096b713b"),
  new("Addons/vcredist2015_2017_2019_2022_x86.exe","0c09f2611660441084ce0df425c51c11e147e6447963c3690f97e0b25c55ed64"),
  new("Drivers c++/install_all.bat","492ee4c16ac45a5483088583c9caa08252d3a1bb3922dbbec834d61673538f17"),
  new("Drivers c++/vcredist2005_x64.exe","0551a61c85b718e1fa015b0c3e3f4c4eea0637055536c00e7969286b4fa663e0"),
  new("Drivers c++/vcredist2005_x86.exe","4ee4da0fe62d5fa1b5e80c6e6d88a4a2f8b3b140c35da51053d0d7b72a381d29"),
  new("Drivers c++/vcredist2008_x64.exe","b811f2c047a3e828517c234bd4aa4883e1ec591d88fad21289ae68a6915a6665"),
  new("Drivers c++/vcredist2008_x86.exe","6b3e4c51c6c0e5f68c8a72b497445af3dbf976394cbb62aa23569065c28deeb6"),
  new("Drivers c++/vcredist2010_x64.exe","cc7ec044218c72a9a15fca2363baed8fc51095ee3b2a7593476771f9eba3d223"),
  new("Drivers c++/vcredist2010_x86.exe","67313b3d1bc86e83091e8de22981f14968f1a7fb12eb7ad467754c40cd94cc3d"),
  new("Drivers c++/vcredist2012_x64.exe","681be3e5ba9fd3da02c09d7e565adfa078640ed66a0d58583efad2c1e3cc4064"),
  new("Drivers c++/vcredist2012_x86.exe","b924ad8062eaf4e70437c8be50fa612162795ff0839479546ce907ffa8d6e386"),
  new("Drivers c++/vcredist2013_x64.exe","a4bba7701e355ae29c403431f871a537897c363e215cafe706615e270984f17c"),
  new("Drivers c++/vcredist2013_x86.exe","53b605d1100ab0a88b867447bbf9274b5938125024ba01f5105a9e178a3dcdbd"),
  new("Drivers c++/vcredist2015_2017_2019_2022_x64.exe","cc0ff0eb1dc3f5188ae6300faef32bf5beeba4bdd6e8e445a9184072096b713b"),
  new("Drivers c++/vcredist2015_2017_2019_2022_x86.exe","0c09f2611660441084ce0df425c51c11e147e6447963c3690f97e0b25c55ed64"),
  ];

 public static void TryRun(string root)
 {
  try {
   // Backups go under the user's local application data, so the check in Run that the backup
   // folder must not overlap the root normally passes.
   var backups = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "GaldaDex", "cleanup-backups");
   // Rules are processed in list order, so startup files are handled before authoring art and
   // legacy installers.
   var rules = new System.Collections.Generic.List<Rule>(StartupRules);
   rules.AddRange(AuthoringRules);
   rules.AddRange(LegacyAddonRules);
   // Resolve runs before Run, and only when no game process is found and Bin/Nksp.exe is present.
   if (!GameIsRunning() && System.IO.File.Exists(System.IO.Path.Combine(root,"Bin","Nksp.exe"))) AddonsPathService.Resolve(root);
   // The delegate is passed rather than a snapshot, so Run can re-poll between files and before
   // each move.
   Run(root, backups, rules, GameIsRunning);
  }
  catch {}
 }

 static bool GameIsRunning()
 {
  // Returns at the first name with at least one live process; the loop continues only while
  // nothing has matched.
  foreach (var name in new[]{"Nksp","Nksp.Win81","Last Chaos","LCLansavo","LCLansavo.Win81"}) {
   var processes = Process.GetProcessesByName(name); var any = processes.Length > 0;
   // Every returned Process is disposed, even on a match, so process handles are not held open.
   foreach (var process in processes) process.Dispose(); if (any) return true;
  }
  return false;
 }

 /// <summary>
 /// Full path with any trailing separator removed, so "C:\Game\" and "C:\Game" compare equal in
 /// Inside; a drive root keeps its separator.
 /// </summary>
 static string Canonical(string path) => System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
 /// <summary>
 /// Appending the separator stops a false match such as "C:\Game2" being treated as inside
 /// "C:\Game". Both arguments should already be canonical.
 /// </summary>
 static bool Inside(string path, string root) => path.Equals(root,System.StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + System.IO.Path.DirectorySeparatorChar,System.StringComparison.OrdinalIgnoreCase);
 static void NoLinks(string path)
 {
  // Walks from the path itself up to the drive root. Parts that do not exist yet are skipped, so
  // destinations can be checked before they are created. Any existing element with the
  // ReparsePoint attribute, such as a symlink or junction, throws IOException.
  for (var directory = new System.IO.DirectoryInfo(path); directory != null; directory = directory.Parent) {
   if ((System.IO.Directory.Exists(directory.FullName) || System.IO.File.Exists(directory.FullName)) &&
       (System.IO.File.GetAttributes(directory.FullName) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("Cleanup refuses reparse points");
  }
 }
 static string Hash(string path)
 {
  // FileShare.Read makes the open fail with IOException if another process holds the file for
  // writing; Run catches that and skips the rule.
  using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
  // Lower-case hex, matching the lowered rule hash it is compared with.
  return System.Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
 }

 /// <summary>
 /// Returns the rule paths actually moved, in rule order. It returns an empty list when the root
 /// fails its checks or the game is running.
 /// </summary>
 public static System.Collections.Generic.IReadOnlyList<string> Run(string root, string backups, System.Collections.Generic.IReadOnlyList<Rule> rules, System.Func<bool> running)
 {
  var cleaned=new System.Collections.Generic.List<string>(); root=Canonical(root); backups=Canonical(backups);
  // A missing root, or a root with no parent such as a bare drive, ends the call before anything
  // is touched.
  if(!System.IO.Directory.Exists(root) || new System.IO.DirectoryInfo(root).Parent is null) return cleaned;
  // These IOExceptions are not caught here, so they reach the caller; TryRun swallows them.
  NoLinks(root); NoLinks(backups); if(Inside(backups,root) || Inside(root,backups)) throw new System.IO.IOException("Backup must be outside game root");
  // The install counts as real only if LCLansavo.exe, Bin/Nksp.exe and Local all exist as a file or
  // directory; any one missing returns the empty list.
  foreach(var required in new[]{"LCLansavo.exe","Bin/Nksp.exe","Local"}){ var requiredPath=PathGuard.ResolveInside(root,required); NoLinks(requiredPath); if(!System.IO.File.Exists(requiredPath) && !System.IO.Directory.Exists(requiredPath)) return cleaned; }
  if(running()) return cleaned;
  // First 16 hex characters of the SHA-256 of the upper-cased canonical root. The same install in
  // any letter case maps to one folder, and different installs get separate folders.
  var id=System.Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Substring(0,16);
  // A UTC timestamp to the millisecond plus a GUID gives each run its own folder. The folder is
  // only created when a file passes its checks.
  var batch=System.IO.Path.Combine(backups,id,System.DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff")+"-"+System.Guid.NewGuid().ToString("N"));
  foreach(var rule in rules) {
   // IO and access errors skip only the current rule; other exception types leave Run.
   try {
    // Stops the whole sweep once the game starts. Files already moved stay in the backup.
    if(running()) break;
    var path=PathGuard.ResolveInside(root,rule.Path); NoLinks(path);
    // Missing files and files marked read-only, system or directory are left alone.
    if(!System.IO.File.Exists(path) || (System.IO.File.GetAttributes(path)&(System.IO.FileAttributes.ReadOnly|System.IO.FileAttributes.System|System.IO.FileAttributes.Directory))!=0) continue;
    // Only byte-identical copies are moved. An edited file hashes differently and stays in place.
    if(!string.IsNullOrEmpty(rule.Sha256) && Hash(path)!=rule.Sha256.ToLowerInvariant()) continue;
    if(rule.Path.StartsWith("Bin/Local/",System.StringComparison.OrdinalIgnoreCase)){
     // rule.Path[4..] drops "Bin/". For "Bin/Local/ru/String/strSkill_ru.lod" the sibling is
     // "Local/ru/String/strSkill_ru.lod", which must exist and be non-empty before the Bin copy is
     // moved.
     var sibling=PathGuard.ResolveInside(root,rule.Path[4..]); NoLinks(sibling);
     if(!System.IO.File.Exists(sibling) || new System.IO.FileInfo(sibling).Length==0) continue;
    }
    // The destination mirrors the rule's relative path under the batch folder.
    var dest=PathGuard.ResolveInside(batch,rule.Path); NoLinks(dest);
    // Checked again after the directories are created, since creating them changes which ancestors
    // exist.
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!); NoLinks(dest);
    NoLinks(path);
    // The sidecar stores the source full path, the rule path and a fresh hash. It is written
    // before the move.
    System.IO.File.WriteAllText(dest+".cleanup.json",System.Text.Json.JsonSerializer.Serialize(new {source=path,relative=rule.Path,sha256=Hash(path)}));
    // Last poll before the move, so a game launched during hashing keeps its file.
    if(running()) break;
    // With overwrite false, an existing destination raises IOException and the rule is skipped.
    // The path is recorded only after the move succeeds.
    System.IO.File.Move(path,dest,false); cleaned.Add(rule.Path);
   } catch (System.IO.IOException) {} catch (System.UnauthorizedAccessException) {}
  }
  // Remove owned components after their support files, deepest first, leaving any
  // user content in the same directories untouched.
  if(cleaned.Exists(p=>p.StartsWith("Bin/Local/",System.StringComparison.OrdinalIgnoreCase))) foreach(var rel in new[]{"Bin/Local/ru/String","Bin/Local/ru","Bin/Local"}) {
   // Runs only when some Bin/Local file was moved. Non-recursive delete throws on a folder that is
   // missing or still holds files; that is caught, so remaining content blocks removal of its
   // folder and the folders above it.
   try { var directory=PathGuard.ResolveInside(root,rel); NoLinks(directory); System.IO.Directory.Delete(directory,false); } catch (System.IO.IOException) {} catch (System.UnauthorizedAccessException) {}
  }
  return cleaned;
 }
}
