/*
 * Keeps a folder of contact files in step with a remote service. FileItem records one file's name,
 * size, date and luid, and loads or saves its ContactItem as a Windows contact or a vCard.
 * FileItemList stores these records as XML in the configuration folder. Synchronization compares
 * that saved list with the current folder listing, sends fast or slow sync changes to the server,
 * applies the server's changes to the files, converts files to the configured format and then
 * saves the new list. UserDataCached is static, so every Synchronization instance shares it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using RalleRio.Contact;
using VelnoZa;
using RalleRio.Contact.Windows;

namespace RalleRio
{
    public class FileItem
    {
        [SerializeAs("n")]
        public string FileName { get; set; }

        [SerializeAs("sz")]
        public long FileSize { get; set; }

        [SerializeAs("dt")]
        public DateTime Modified { get; set; }

        [SerializeAs("id")]
        public string Luid { get; set; }

        public string FullName
        {
            get
            {
                return Path.Combine(FilePath, FileName);
            }
        }

        /// <summary>
        /// Found marks a new record and an old record that were matched to each other, by name or
        /// by luid. NotModified marks a file whose size and date equal the saved record, and it
        /// marks every loaded file when the saved list was discarded.
        /// </summary>
        public bool Found;
        public bool NotModified;
        public string FilePath;
        public ContactItem Item;

        /// <summary>
        /// The format is chosen by extension, ignoring case: "a.CONTACT" and "a.xml" load as
        /// Windows contacts, and anything else, such as "a.vcf", loads as a vCard. FileName and
        /// FilePath must already be set. The result is kept in Item so later steps can reuse it.
        /// </summary>
        public ContactItem Load(IFileUtils fileUtils)
        {
            Item = new ContactItem { FileName = FileName, FilePath = FilePath, FileUtils = fileUtils };
            if (FileName.EndsWith(".contact", StringComparison.OrdinalIgnoreCase) ||
                FileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                Item.FileFormat = ContactsFileFormat.WinContact;
                WinContact.Load(Item);
            }
            else
            {
                Item.FileFormat = ContactsFileFormat.vCard;
                vCard.Load(Item);
            }
            return Item;
        }

        /// <summary>
        /// Item must already be set. After the write, the name and path are copied back from the
        /// contact, so a name given by ConvertAll or CreateNewFileName replaces the old one. The
        /// record is then passed to FileUtils.Info and its luid is refreshed.
        /// </summary>
        public void Save(byte vCardVersion)
        {
            if (Item.FileFormat == ContactsFileFormat.WinContact)
                WinContact.Save(Item);
            else
                vCard.Save(Item, vCardVersion);
            FileName = Item.FileName;
            FilePath = Item.FilePath;
            Item.FileUtils.Info(this);
            Luid = Item.Luid;
        }
    }

    /// <summary>
    /// The saved record of the last sync is the file dir.xml in ConfigFolder, with root node "dir".
    /// It also keeps the user name and the sync time, so the next run can tell whether the records
    /// belong to the same account.
    /// </summary>
    class FileItemList
    {
        const string Tag = "dir";

        public IFileUtils FileUtils;

        [SerializeAs("User")]
        public string UserName { get; set; }

        [SerializeAs("LastSync")]
        public DateTime LastSync { get; set; }

        [SerializeItemAs("file")]
        public List<FileItem> FileList
        {
            get { return fileList; }
            set { fileList = value; }
        }
        List<FileItem> fileList = new List<FileItem>(100);

        public FileItemList(IFileUtils fileUtils)
        {
            this.FileUtils = fileUtils;
        }

        public string DbFile { get { return Path.Combine(FileUtils.ConfigFolder, Tag + ".xml"); } }

        /// <summary>
        /// Any exception from opening or parsing reaches the caller. PrepareSync treats such an
        /// exception as having no usable list.
        /// </summary>
        public void Load()
        {
            using (var src = FileUtils.OpenRead(DbFile))
                ObjectXmlSerializer.Load(FileUtils, src, this, Tag);
        }

        public void Save()
        {
            using (var dst = FileUtils.OpenWrite(DbFile))
                ObjectXmlSerializer.Save(dst, this, Tag);
        }
    }

    public class Synchronization
    {
        /// <summary>
        /// OldItemsList holds the records from the previous sync. NewItemsList holds the current
        /// files and later gains or loses the entries the server creates or deletes.
        /// </summary>
        List<FileItem> OldItemsList;

        List<FileItem> NewItemsList;

        public IFileUtils FileUtils;

        /// <summary>
        /// This static field lets a later sync for the same user name and uuid reuse data from an
        /// earlier login.
        /// </summary>
        static UserData UserDataCached;

        public ContactsFileFormat FileFormat;
        public string vCardFolder;
        public byte vCardVersion;

        IList<FileItem> fileInfos;
        public Remote remote = new Remote();

        /// <summary>
        /// These counters feed the report. Nupdated is raised and lowered in several places so that
        /// each file ends up counted once.
        /// </summary>
        int Nupdated, Ncreated, Ndeleted, Nuploaded, NnotModified;

        /// <summary>
        /// These are performance counter stamps taken between sync stages.
        /// </summary>
        long timeDir, timeLogin, timeCreateDevice, timeReadDb, timeReadVCF,
             timeSyncBegin, timePrepareList, timeSerialize,
             timePut, timeGet, timeDeserialize, timeWriteVCF, timeLuid,
             timeConvert, timeWriteDb, timeEnd;

        /// <summary>
        /// This method matches each current file to an old record, first by name and then by the
        /// luid stored in the file. It sets NotModified and Found, fills the counters, and may
        /// downgrade a fast sync to two-way.
        /// </summary>
        void PrepareSync()
        {
            Ncreated = Nupdated = Ndeleted = NnotModified = 0;
            NewItemsList = new List<FileItem>();

            // A download-only sync reads no local state, so OldItemsList stays unset. Only the
            // fast path reads it, and the direction is not fast here.
            if (remote.SyncDirection == SyncDirection.fromserver)
            {
                timeReadVCF = timeReadDb;
                return;
            }

            var listUpdated = false;
            var list = new FileItemList(FileUtils);
            try
            {
                list.Load();
            }
            catch
            {
                listUpdated = true;
            }

            // Records saved for another user name are discarded.
            if (list.UserName != remote.UserData.Username)
                listUpdated = true;
            remote.LastSyncTime = list.LastSync;

            OldItemsList = list.FileList;
            if (listUpdated)
                OldItemsList.Clear();
            // When the old list was discarded, nothing can be compared, so every file is loaded
            // but then marked NotModified and left out of the counts.
            var needFastSync = listUpdated;

            // A repeated file name or luid in the saved list makes Add throw.
            var dict = new Dictionary<string, FileItem>(OldItemsList.Count);
            var dictLuid = new Dictionary<string, FileItem>(OldItemsList.Count);
            foreach (var item in OldItemsList)
            {
                dict.Add(item.FileName, item);
                dictLuid.Add(item.Luid, item);
            }

            Utils.QueryPerformanceCounter(out timeReadVCF);

            foreach (var info in FileInfos)
            {
                var fileitem = new FileItem
                {
                    FileName = info.FileName,
                    FilePath = info.FilePath,
                    FileSize = info.FileSize,
                    Modified = info.Modified,
                };
                FileItem olditem = null;
                // A file with the same name, size and date as its old record is taken as
                // unchanged. It keeps the old luid and is not loaded.
                if (dict.TryGetValue(fileitem.FileName, out olditem))
                    if (fileitem.FileSize == olditem.FileSize && fileitem.Modified == olditem.Modified)
                    {
                        fileitem.NotModified = true;
                        NnotModified++;
                        fileitem.Luid = olditem.Luid;
                    }

                if (!fileitem.NotModified)
                {
                    var item = fileitem.Load(FileUtils);
                    FileItem luidItem;
                    // A file without a luid takes the old record's luid, or a new GUID, and is
                    // written back so the luid stays in the file.
                    if (String.IsNullOrEmpty(item.Luid))
                    {
                        if (olditem != null)
                            item.Luid = olditem.Luid;
                        else
                            item.Luid = Guid.NewGuid().ToString();
                        fileitem.Save(vCardVersion);
                    }
                    else if (dictLuid.TryGetValue(item.Luid, out luidItem))
                    {
                        // The luid belongs to an old record under another name, as after a rename.
                        // The list is then flagged as changed, and that record becomes the match.
                        if (olditem != null && olditem != luidItem)
                            listUpdated = true;
                        olditem = luidItem;
                        if (fileitem.FileSize == olditem.FileSize && fileitem.Modified == olditem.Modified)
                        {
                            fileitem.NotModified = true;
                            NnotModified++;
                            // This cancels the Nupdated++ further down, so a file found unchanged
                            // through its luid is not counted as updated.
                            Nupdated--;
                        }
                    }
                    fileitem.Luid = item.Luid;

                    if (needFastSync)
                        fileitem.NotModified = true;
                    else if (olditem == null)
                        Ncreated++;
                    else
                        Nupdated++;
                }

                NewItemsList.Add(fileitem);

                if (olditem != null)
                {
                    // Two current files matched the same old record, so the list is flagged as
                    // changed.
                    if (olditem.Found)
                        listUpdated = true;
                    olditem.Found = fileitem.Found = true;
                }
            }

            foreach (var item in OldItemsList)
                if (!item.Found)
                    Ndeleted++;

            // A fast sync needs a reliable old list and at least one unchanged file; otherwise it
            // becomes two-way.
            if (listUpdated || NnotModified == 0)
                if (remote.SyncDirection == SyncDirection.fast)
                    remote.SyncDirection = SyncDirection.twoway;
        }

        /// <summary>
        /// Old records that no current file matched become deletions. Matched files that changed
        /// become updates, and unmatched files become creations, all keyed by luid.
        /// </summary>
        void PrepareFastSync(ModificationList list)
        {
            foreach (var item in OldItemsList)
                if (!item.Found)
                    list.Add(new ModificationDeleted(item.Luid));

            foreach (var fileitem in NewItemsList)
            {
                if (fileitem.Found)
                {
                    if (!fileitem.NotModified)
                    {
                        list.Add(new ModificationUpdated(fileitem.Item));
                    }
                }
                else
                {
                    list.Add(new ModificationCreated(fileitem.Item));
                }
            }
        }

        /// <summary>
        /// A slow sync sends every current file as a creation. Files skipped earlier as unchanged
        /// are loaded now, and one without a luid gets the luid from the record and is saved.
        /// </summary>
        void PrepareSlowSync(ModificationList list)
        {
            foreach (var fileitem in NewItemsList)
            {
                var item = fileitem.Item;
                if (item == null)
                {
                    item = fileitem.Load(FileUtils);
                    if (String.IsNullOrEmpty(item.Luid))
                    {
                        item.Luid = fileitem.Luid;
                        fileitem.Save(vCardVersion);
                    }
                }
                list.Add(new ModificationCreated(item));
            }
        }

        /// <summary>
        /// The folder listing is read once and cached. Setting fileInfos to null makes the next
        /// access list the folder again.
        /// </summary>
        public IList<FileItem> FileInfos
        {
            get
            {
                if (fileInfos == null)
                    fileInfos = FileUtils.GetContacts(vCardFolder);
                return fileInfos;
            }
        }

        /// <summary>
        /// The loop re-checks the configuration whenever the user asks to try again after an empty
        /// folder. Choosing abort returns null; otherwise the method logs in, synchronizes and
        /// returns a text report.
        /// </summary>
        public string LoginAndSynchronize(Config config)
        {
            while (true)
            {
                if (string.IsNullOrEmpty(config.UserName))
                    throw new SyncException("Username is empty");

                this.FileUtils = config.FileUtils;
                this.vCardVersion = config.vCardVersion;
                this.vCardFolder = config.VCardFolder;
                FileFormat = config.FileFormat;

                if (!FileUtils.FolderExists(vCardFolder))
                    throw new SyncException("Contacts folder not found");

                var url = "https://www.sync-service.example/";
                // With HTTPS turned off, the first five characters "https" become "http", leaving
                // the rest of the address unchanged.
                if (url.StartsWith("https:") && !config.EnableHTTPS)
                    url = "http" + url.Substring(5);
                remote.BranoRaUrl = url;

                // A missing uuid is created once and saved, so later runs present the same one.
                if (String.IsNullOrEmpty(config.Uuid))
                {
                    config.Uuid = Guid.NewGuid().ToString();
                    config.Save();
                }

                if (UserDataCached != null && config.UserName == UserDataCached.Username && config.Uuid == UserDataCached.Uuid)
                {
                    remote.UserData = UserDataCached;
                }
                else
                {
                    remote.UserData = new UserData { Username = config.UserName, Uuid = config.Uuid };
                }
                // The password comes from the configuration every time, even when the cached user
                // data is reused.
                remote.UserData.Password = config.Password;

                // A UseProxy of 0 means no proxy, 1 the system proxy, and 2 the configured server.
                // An invalid address becomes a SyncException, and any other value leaves Proxy as
                // it was.
                switch (config.UseProxy)
                {
                    case 0:
                        remote.Proxy = null;
                        break;

                    case 1:
                        remote.Proxy = System.Net.WebRequest.GetSystemWebProxy();
                        break;

                    case 2:
                        try
                        {
                            remote.Proxy = new System.Net.WebProxy(config.ProxyServer);
                        }
                        catch (UriFormatException)
                        {
                            throw new SyncException("Invalid proxy server");
                        }
                        break;
                }

                // Proxy credentials are applied only when the configured proxy host equals the
                // host the proxy resolves to.
                if (!String.IsNullOrEmpty(config.ProxyHost) && config.ProxyHost == remote.GetProxyHost())
                {
                    remote.Proxy.Credentials = new System.Net.NetworkCredential(config.ProxyUser, config.ProxyPassword);
                }

                Utils.QueryPerformanceCounter(out timeDir);

                remote.SyncDirection = SyncDirection.fast;
                // An empty folder asks the user whether to download from the server, delete on the
                // server, retry or abort.
                if (FileInfos.Count == 0)
                    switch (remote.Dialogs.ChooseNoVCardsAction())
                    {
                        case NoVCardsAction.GetFromServer:
                            remote.SyncDirection = SyncDirection.fromserver;
                            break;
                        case NoVCardsAction.DeleteOnServer:
                            remote.SyncDirection = SyncDirection.fromclient;
                            break;
                        case NoVCardsAction.TryAgain:
                            fileInfos = null;
                            continue;
                        case NoVCardsAction.AbortSync:
                            return null;
                    }
                break;
            }
            try
            {
                Utils.QueryPerformanceCounter(out timeLogin);
                remote.Login();
                // The user data is cached only after a successful login.
                UserDataCached = remote.UserData;

                Utils.QueryPerformanceCounter(out timeCreateDevice);
                if (String.IsNullOrEmpty(remote.UserData.RestDeviceId))
                    CreateRestDevice();

                Synchronize();
            }
            finally
            {
                // The remote object is disposed whether or not the sync succeeds.
                remote.Dispose();
            }

            // For example, 2 created, 0 updated and 1 deleted out of 7 files gives "2 contacts
            // created", "1 contact deleted" and "Contacts: 7", each on its own line.
            var report = FormatCount(Ncreated, "created") +
                FormatCount(Nupdated, "updated") +
                FormatCount(Ndeleted, "deleted") +
                "Contacts: " + NewItemsList.Count + "\r\n";
            return report;
        }

        /// <summary>
        /// Fresh GUIDs become the REST user name and password before the device is registered.
        /// </summary>
        public void CreateRestDevice()
        {
            var userdata = remote.UserData;
            userdata.RestUsername = Guid.NewGuid().ToString();
            userdata.RestPassword = Guid.NewGuid().ToString();
            remote.CreateRestDevice();
        }

        public void Synchronize()
        {
            Utils.QueryPerformanceCounter(out timeReadDb);

            // When preparation throws FileSplitException, the cached listing is dropped and
            // preparation runs again. Other exceptions reach the caller.
            while (true)
                try
                {
                    PrepareSync();
                    break;
                }
                catch (FileSplitException)
                {
                    fileInfos = null;
                }

            Utils.QueryPerformanceCounter(out timeSyncBegin);

            if (String.IsNullOrEmpty(remote.SyncBegin()))
                throw new SyncException("Cannot get session id from the BranoRa server");

            Utils.QueryPerformanceCounter(out timePrepareList);

            var list = new ModificationList();

            // A download-only sync sends an empty list.
            if (remote.SyncDirection == SyncDirection.fast)
                PrepareFastSync(list);
            else if (remote.SyncDirection != SyncDirection.fromserver)
                PrepareSlowSync(list);

            Nuploaded = list.Count;
            Utils.QueryPerformanceCounter(out timeSerialize);

            remote.SyncPut(list);
            timePut = remote.timePut;
            Utils.QueryPerformanceCounter(out timeGet);

            var newlist = remote.SyncGet();
            timeDeserialize = remote.timeDeserialize;

            Utils.QueryPerformanceCounter(out timeWriteVCF);
            // Local files must reflect the server's changes before luids are sent back and before
            // files are converted.
            ProcessServerModifications(newlist);

            Utils.QueryPerformanceCounter(out timeLuid);
            remote.SyncLuid(newlist);

            Utils.QueryPerformanceCounter(out timeConvert);
            ConvertAll(NewItemsList);

            Utils.QueryPerformanceCounter(out timeWriteDb);
            // The saved list, from NewItemsList, becomes the old list for the next run.
            var fileItemList = new FileItemList(FileUtils)
            {
                UserName = remote.UserData.Username,
                LastSync = remote.LastSyncTime,
                FileList = NewItemsList,
            };
            fileItemList.Save();

            Utils.QueryPerformanceCounter(out timeEnd);
        }

        /// <summary>
        /// A zero count gives no line, and a count above 1 gets a plural: 1 gives "1 contact
        /// updated" and 3 gives "3 contacts updated".
        /// </summary>
        static string FormatCount(int count, string verb)
        {
            if (count == 0)
                return "";
            return count + " contact" + (count > 1 ? "s" : "") + " " + verb + "\r\n";
        }

        /// <summary>
        /// A download-only sync that receives no contacts throws before any local file is deleted.
        /// Otherwise every local file is removed first and the server list is written out.
        /// </summary>
        void ProcessServerModifications(ModificationList newlist)
        {
            var now = DateTime.UtcNow;
            if (remote.SyncDirection == SyncDirection.fromserver)
            {
                if (newlist.Count == 0)
                    throw new SyncException("There are no contacts on the server");
                foreach (var item in FileInfos)
                {
                    FileUtils.Delete(item.FullName);
                }
            }
            foreach (var item in newlist)
            {
                FileItem fileitem = null;
                ContactItem newcontact = null;
                var luid = item.GetLuid();

                // A created contact without a luid gets a new GUID. It is written in the
                // configured format to a new file name in the contact folder.
                if (item is ModificationCreated)
                {
                    if (String.IsNullOrEmpty(luid))
                    {
                        luid = Guid.NewGuid().ToString();
                        ((ModificationCreated)item).Item.Luid = luid;
                    }
                    newcontact = ((ModificationCreated)item).Item as ContactItem;
                    if (newcontact != null)
                    {
                        newcontact.FileFormat = FileFormat;
                        newcontact.FilePath = vCardFolder;
                        newcontact.FileUtils = FileUtils;
                        newcontact.CreateNewFileName();
                        fileitem = new FileItem();
                        NewItemsList.Add(fileitem);
                        Ncreated++;
                    }
                }
                else if (item is ModificationUpdated)
                {
                    newcontact = ((ModificationUpdated)item).Item as ContactItem;
                    if (newcontact != null)
                    {
                        // The update is applied only when a local file has the same luid;
                        // otherwise nothing is written.
                        fileitem = NewItemsList.Find(delegate(FileItem m) { return m.Luid == luid; });
                        if (fileitem != null)
                        {
                            // A locally changed file was already counted as updated during
                            // preparation.
                            if (fileitem.NotModified)
                                Nupdated++;
                            var oldcontact = fileitem.Item;
                            if (oldcontact == null)
                                oldcontact = fileitem.Load(FileUtils);
                            newcontact.FileFormat = oldcontact.FileFormat;
                            newcontact.FilePath = oldcontact.FilePath;
                            newcontact.FileName = oldcontact.FileName;
                            newcontact.FileUtils = FileUtils;
                            // Vcard items the contact does not model are carried over from the
                            // local file, so the server copy does not drop them.
                            newcontact.UnknownVCardItems.AddRange(oldcontact.UnknownVCardItems);
                        }
                    }
                }
                else if (item is ModificationDeleted)
                {
                    var j = NewItemsList.FindIndex(delegate(FileItem m) { return m.Luid == luid; });
                    if (j >= 0)
                    {
                        var olditem = NewItemsList[j];
                        FileUtils.Delete(Path.Combine(olditem.FilePath, olditem.FileName));
                        // A locally changed entry had added to Nupdated, so the count is lowered
                        // here.
                        if (!olditem.NotModified)
                            Nupdated--;
                        NewItemsList.RemoveAt(j);
                        Ndeleted++;
                    }
                }
                // Created and updated contacts share one revision time for the batch, then are
                // attached to their records and written.
                if (fileitem != null)
                {
                    newcontact.SetRevision(now);
                    fileitem.Item = newcontact;
                    fileitem.Save(vCardVersion);
                }
            }
        }

        /// <summary>
        /// Files whose extension differs from the configured format are rewritten under a free name
        /// with the right extension, and the old file is deleted after the new one is saved.
        /// </summary>
        void ConvertAll(IList<FileItem> list)
        {
            var newext = "." + ContactItem.GetExt(FileFormat);

            Dictionary<string, bool> dict = null;

            foreach (var item in list)
            {
                if (!String.Equals(Path.GetExtension(item.FileName), newext, StringComparison.OrdinalIgnoreCase))
                {
                    // The set of taken lower-case names is built only when the first file needs
                    // converting. At that point the saved list file is also deleted, and any error
                    // from that is ignored.
                    if (dict == null)
                    {
                        dict = new Dictionary<string, bool>();
                        foreach (var m in list)
                            dict.Add(m.FileName.ToLower(), true);
                        try
                        {
                            FileUtils.Delete(new FileItemList(FileUtils).DbFile);
                        }
                        catch { }
                    }

                    if (item.Item == null)
                        item.Load(FileUtils);
                    var oldname = item.Item.FileFullName;

                    item.Item.FileFormat = FileFormat;
                    var name = Path.GetFileNameWithoutExtension(item.FileName) + newext;
                    var freeName = name;
                    var i = 1;
                    // Names are compared in lower case; on a clash a number is appended, counting
                    // up from 1 until free. The chosen name is taken for the files after it.
                    while (dict.ContainsKey(freeName.ToLower()))
                    {
                        // For example, if "a.contact" is taken, AppendNumber(name, 1) is tried,
                        // then 2, and so on.
                        freeName = ContactItem.AppendNumber(name, i);
                        ++i;
                    }
                    dict.Add(freeName.ToLower(), true);
                    item.Item.FileName = freeName;
                    item.Save(vCardVersion);

                    FileUtils.Delete(oldname);
                }
            }
        }
    }
}
