/*
 * Holds fixed COM identifiers for Windows Shell calls: interface IDs that choose which interface
 * pointer a call hands back, one class ID for creating the shell's file-operation object,
 * known-folder IDs naming standard user and system locations, and bind-handler IDs telling a shell
 * item which related object to produce. Each value is parsed once from its string when the class
 * is first touched, and the class keeps no other state or logic.
 */
using System;

namespace Win32
{
    /// <summary>
    /// As a static class it cannot be instantiated, and all its field initializers run together in
    /// the type initializer before the first field is read. If any one string failed to parse, the
    /// Guid constructor would throw FormatException, surfacing as TypeInitializationException, and
    /// every field here would become unreadable, so a new entry must be checked before it is added.
    /// </summary>
    static class Guids
    {
        // IIDs (Interface IDs)
        public static Guid IID_IShellFolder = new Guid("{000214E6-0000-0000-C000-000000000046}");
        public static Guid IID_IShellView = new Guid("{000214E3-0000-0000-C000-000000000046}");
        /// <summary>
        /// IShellItem and IShellItem2 are separate requests: IShellItem2 extends IShellItem with
        /// typed property reads such as GetString, GetFileTime and GetUInt64, which the PKEY values
        /// are read through. An object that supports only IShellItem answers an IShellItem2 request
        /// with E_NOINTERFACE rather than a lesser pointer.
        /// </summary>
        public static Guid IID_IShellItem = new Guid("{43826D1E-E718-42EE-BC55-A1E261C37BFE}");
        public static Guid IID_IShellItem2 = new Guid("{7e9fb0d3-919f-4307-ab2e-9b1860310c93}");
        /// <summary>
        /// IShellItemArray treats a set of shell items as one, such as a multi-item selection; its
        /// own EnumItems method yields an IEnumShellItems.
        /// </summary>
        public static Guid IID_IShellItemArray = new Guid("{B63EA76D-1F85-456F-A19C-48159EFA858B}");
        /// <summary>
        /// IEnumShellItems is what BindToHandler returns when asked with BHID_EnumItems on a folder
        /// item; each Next call hands out the next child items.
        /// </summary>
        public static Guid IID_IEnumShellItems = new Guid("{70629033-e363-4a28-a567-0db78006e6d7}");
        /// <summary>
        /// This is the interface requested from the object that CLSID_FileOperation creates. The
        /// class ID and this interface ID are different values and can't stand in for each other.
        /// </summary>
        public static Guid IID_IFileOperation = new Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8");
        /// <summary>
        /// IContextMenu is the interface through which a shell item's right-click menu is filled in
        /// and its commands invoked.
        /// </summary>
        public static Guid IID_IContextMenu = new Guid("{000214e4-0000-0000-c000-000000000046}");
        /// <summary>
        /// IImageList is the riid SHGetImageList takes when fetching the system icon image lists;
        /// this string has no braces, which the Guid parser accepts just the same.
        /// </summary>
        public static Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");


        // CLSIDs (Class IDs)
        public static Guid CLSID_FileOperation = new Guid("3ad05575-8857-4850-9277-11b85bdb8e09");

        // KnownFolders
        // https://docs.microsoft.com/ja-jp/windows/desktop/shell/knownfolderid

        public static Guid FOLDERID_NetworkFolder = new Guid("D20BEEC4-5CA8-4905-AE3B-BF251EA09B53");
        /// <summary>
        /// Some known folders, such as Computer, Network, Control Panel and Printers, are virtual:
        /// they exist only in the shell namespace and have no file-system path, so they can be
        /// reached as shell items but not resolved to a directory string.
        /// </summary>
        public static Guid FOLDERID_ComputerFolder = new Guid("0AC0837C-BBF8-452A-850D-79D08E667CA7");
        public static Guid FOLDERID_InternetFolder = new Guid("4D9F7874-4E0C-4904-967B-40B0D20C3E4B");
        public static Guid FOLDERID_ControlPanelFolder = new Guid("82A74AEB-AEB4-465C-A014-D097EE346D63");
        public static Guid FOLDERID_PrintersFolder = new Guid("76FC4E2D-D6AD-4519-A663-37BD56068185");
        public static Guid FOLDERID_SyncManagerFolder = new Guid("43668BF8-C14E-49B2-97C9-747784D784B7");
        public static Guid FOLDERID_SyncSetupFolder = new Guid("0F214138-B1D3-4a90-BBA9-27CBC0C5389A");
        public static Guid FOLDERID_ConflictFolder = new Guid("4bfefb45-347d-4006-a5be-ac0cb0567192");
        public static Guid FOLDERID_SyncResultsFolder = new Guid("289a9a43-be44-4057-a41b-587a76d7e7f9");
        /// <summary>
        /// The Recycle Bin is likewise virtual; its contents are listed through the shell
        /// namespace, not by reading a directory.
        /// </summary>
        public static Guid FOLDERID_RecycleBinFolder = new Guid("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC");
        public static Guid FOLDERID_ConnectionsFolder = new Guid("6F0CD92B-2E97-45D1-88FF-B0D186B8DEDD");
        public static Guid FOLDERID_Fonts = new Guid("FD228CB7-AE11-4AE3-864C-16F3910AB8FE");
        /// <summary>
        /// Unprefixed IDs such as Desktop, Documents and Startup resolve inside the current user's
        /// profile, so the same ID gives a different location for each signed-in user.
        /// </summary>
        public static Guid FOLDERID_Desktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
        public static Guid FOLDERID_Startup = new Guid("B97D20BB-F46A-4C97-BA10-5E3608430854");
        public static Guid FOLDERID_Programs = new Guid("A77F5D77-2E2B-44C3-A6A2-ABA601054A51");
        public static Guid FOLDERID_StartMenu = new Guid("625B53C3-AB48-4EC1-BA1F-A1EF4146FC19");
        public static Guid FOLDERID_Recent = new Guid("AE50C081-EBD2-438A-8655-8A092E34987A");
        public static Guid FOLDERID_SendTo = new Guid("8983036C-27C0-404B-8F08-102D10DCFD74");
        public static Guid FOLDERID_Documents = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
        public static Guid FOLDERID_Favorites = new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD");
        public static Guid FOLDERID_NetHood = new Guid("C5ABBF53-E17F-4121-8900-86626FC2C973");
        public static Guid FOLDERID_PrintHood = new Guid("9274BD8D-CFD1-41C3-B35E-B13F55A758F4");
        public static Guid FOLDERID_Templates = new Guid("A63293E8-664E-48DB-A079-DF759E0509F7");
        /// <summary>
        /// The Common and Public IDs resolve to machine-wide locations shared by all users,
        /// counterparts of the per-user entries; writing to them can need higher rights than
        /// writing to the user's own folders.
        /// </summary>
        public static Guid FOLDERID_CommonStartup = new Guid("82A5EA35-D9CD-47C5-9629-E15D2F714E6E");
        public static Guid FOLDERID_CommonPrograms = new Guid("0139D44E-6AFE-49F2-8690-3DAFCAE6FFB8");
        public static Guid FOLDERID_CommonStartMenu = new Guid("A4115719-D62E-491D-AA7C-E74B8BE3B067");
        public static Guid FOLDERID_PublicDesktop = new Guid("C4AA340D-F20F-4863-AFEF-F87EF2E6BA25");
        public static Guid FOLDERID_ProgramData = new Guid("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97");
        public static Guid FOLDERID_CommonTemplates = new Guid("B94237E7-57AC-4347-9151-B08C6C32D1F7");
        public static Guid FOLDERID_PublicDocuments = new Guid("ED4824AF-DCE4-45A8-81E2-FC7965083634");
        /// <summary>
        /// RoamingAppData, LocalAppData and LocalAppDataLow are three separate per-user data roots;
        /// the Low one is where a low-integrity process is allowed to write.
        /// </summary>
        public static Guid FOLDERID_RoamingAppData = new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D");
        public static Guid FOLDERID_LocalAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        public static Guid FOLDERID_LocalAppDataLow = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16");
        public static Guid FOLDERID_InternetCache = new Guid("352481E8-33BE-4251-BA85-6007CAEDCF9D");
        public static Guid FOLDERID_Cookies = new Guid("2B0F765D-C0E9-4171-908E-08A611B84FF6");
        public static Guid FOLDERID_History = new Guid("D9DC8A3B-B784-432E-A781-5A1130A75963");
        public static Guid FOLDERID_System = new Guid("1AC14E77-02E7-4E5D-B744-2EB1AE5198B7");
        /// <summary>
        /// SystemX86 names the 32-bit system directory, which on 64-bit Windows differs from the
        /// native one named by System.
        /// </summary>
        public static Guid FOLDERID_SystemX86 = new Guid("D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27");
        public static Guid FOLDERID_Windows = new Guid("F38BF404-1D43-42F2-9305-67DE0B28FC23");
        public static Guid FOLDERID_Profile = new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173");
        public static Guid FOLDERID_Pictures = new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB");
        public static Guid FOLDERID_ProgramFilesX86 = new Guid("7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E");
        public static Guid FOLDERID_ProgramFilesCommonX86 = new Guid("DE974D24-D9C6-4D3E-BF91-F4455120B917");
        /// <summary>
        /// Program Files has separate IDs for the 32-bit and 64-bit trees; the plain ProgramFiles
        /// ID follows the bitness of the calling process, so a 32-bit and a 64-bit build can get
        /// different paths from the same field.
        /// </summary>
        public static Guid FOLDERID_ProgramFilesX64 = new Guid("6D809377-6AF0-444b-8957-A3773F02200E");
        public static Guid FOLDERID_ProgramFilesCommonX64 = new Guid("6365D5A7-0F0D-45e5-87F6-0DA56B6A4F7D");
        public static Guid FOLDERID_ProgramFiles = new Guid("905e63b6-c1bf-494e-b29c-65b732d3d21a");
        public static Guid FOLDERID_ProgramFilesCommon = new Guid("F7F1ED05-9F6D-47A2-AAAE-29D317C6F066");
        public static Guid FOLDERID_UserProgramFiles = new Guid("5cd7aee2-2219-4a67-b85d-6c9ce15660cb");
        public static Guid FOLDERID_UserProgramFilesCommon = new Guid("bcbd3057-ca5c-4622-b42d-bc56db0ae516");
        public static Guid FOLDERID_AdminTools = new Guid("724EF170-A42D-4FEF-9F26-B60E846FBA4F");
        public static Guid FOLDERID_CommonAdminTools = new Guid("D0384E7D-BAC3-4797-8F14-CBA229B392B5");
        public static Guid FOLDERID_Music = new Guid("4BD8D571-6D19-48D3-BE97-422220080E43");
        public static Guid FOLDERID_Videos = new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC");
        public static Guid FOLDERID_Ringtones = new Guid("C870044B-F49E-4126-A9C3-B52A1FF411E8");
        public static Guid FOLDERID_PublicPictures = new Guid("B6EBFB86-6907-413C-9AF7-4FC2ABF07CC5");
        public static Guid FOLDERID_PublicMusic = new Guid("3214FAB5-9757-4298-BB61-92A9DEAA44FF");
        public static Guid FOLDERID_PublicVideos = new Guid("2400183A-6185-49FB-A2D8-4A392A602BA3");
        public static Guid FOLDERID_PublicRingtones = new Guid("E555AB60-153B-4D17-9F04-A5FE99FC15EC");
        public static Guid FOLDERID_ResourceDir = new Guid("8AD10C31-2ADB-4296-A8F7-E4701232C972");
        public static Guid FOLDERID_LocalizedResourcesDir = new Guid("2A00375E-224C-49DE-B8D1-440DF7EF3DDC");
        public static Guid FOLDERID_CommonOEMLinks = new Guid("C1BAE2D0-10DF-4334-BEDD-7AA20B227A9D");
        public static Guid FOLDERID_CDBurning = new Guid("9E52AB10-F80D-49DF-ACB8-4330F5687855");
        public static Guid FOLDERID_UserProfiles = new Guid("0762D272-C50A-4BB0-A382-697DCD729B80");
        public static Guid FOLDERID_Playlists = new Guid("DE92C1C7-837F-4F69-A3BB-86E631204A23");
        public static Guid FOLDERID_SamplePlaylists = new Guid("15CA69B3-30EE-49C1-ACE1-6B5EC372AFB5");
        public static Guid FOLDERID_SampleMusic = new Guid("B250C668-F57D-4EE1-A63C-290EE7D1AA1F");
        public static Guid FOLDERID_SamplePictures = new Guid("C4900540-2379-4C75-844B-64E6FAF8716B");
        public static Guid FOLDERID_SampleVideos = new Guid("859EAD94-2E85-48AD-A71A-0969CB56A6CD");
        public static Guid FOLDERID_PhotoAlbums = new Guid("69D2CF90-FC33-4FB7-9A0C-EBB0F0FCB43C");
        public static Guid FOLDERID_Public = new Guid("DFDF76A2-C82A-4D63-906A-5644AC457385");
        public static Guid FOLDERID_ChangeRemovePrograms = new Guid("df7266ac-9274-4867-8d55-3bd661de872d");
        public static Guid FOLDERID_AppUpdates = new Guid("a305ce99-f527-492b-8b1a-7e76fa98d6e4");
        public static Guid FOLDERID_AddNewPrograms = new Guid("de61d971-5ebc-4f02-a3a9-6c82895e5c04");
        public static Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        public static Guid FOLDERID_PublicDownloads = new Guid("3D644C9B-1FB8-4f30-9B45-F670235F79C0");
        public static Guid FOLDERID_SavedSearches = new Guid("7d1d3a04-debb-4115-95cf-2f29da2920da");
        public static Guid FOLDERID_QuickLaunch = new Guid("52a4f021-7b75-48a9-9f6b-4b87a210bc8f");
        public static Guid FOLDERID_Contacts = new Guid("56784854-C6CB-462b-8169-88E350ACB882");
        public static Guid FOLDERID_SidebarParts = new Guid("A75D362E-50FC-4fb7-AC2C-A8BEAA314493");
        public static Guid FOLDERID_SidebarDefaultParts = new Guid("7B396E54-9EC5-4300-BE0A-2482EBAE1A26");
        public static Guid FOLDERID_PublicGameTasks = new Guid("DEBF2536-E1A8-4c59-B6A2-414586476AEA");
        public static Guid FOLDERID_GameTasks = new Guid("054FAE61-4DD8-4787-80B6-090220C4B700");
        public static Guid FOLDERID_SavedGames = new Guid("4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4");
        public static Guid FOLDERID_Games = new Guid("CAC52C1A-B53D-4edc-92D7-6B2E8AC19434");
        public static Guid FOLDERID_SEARCH_MAPI = new Guid("98ec0e18-2098-4d44-8644-66979315a281");
        public static Guid FOLDERID_SEARCH_CSC = new Guid("ee32e446-31ca-4aba-814f-a5ebd2fd6d5e");
        public static Guid FOLDERID_Links = new Guid("bfb9d5e0-c6a9-404c-b2b2-ae6db6af4968");
        public static Guid FOLDERID_UsersFiles = new Guid("f3ce0f7c-4901-4acc-8648-d5d44b04ef8f");
        public static Guid FOLDERID_UsersLibraries = new Guid("A302545D-DEFF-464b-ABE8-61C8648D939B");
        public static Guid FOLDERID_SearchHome = new Guid("190337d1-b8ca-4121-a639-6d472d16972a");
        public static Guid FOLDERID_OriginalImages = new Guid("2C36C0AA-5812-4b87-BFD0-4CD0DFB19B39");
        /// <summary>
        /// Library IDs name shell library objects that gather several folders under one view rather
        /// than a single directory, so they are handled as shell items, not paths.
        /// </summary>
        public static Guid FOLDERID_DocumentsLibrary = new Guid("7b0db17d-9cd2-4a93-9733-46cc89022e7c");
        public static Guid FOLDERID_MusicLibrary = new Guid("2112AB0A-C86A-4ffe-A368-0DE96E47012E");
        public static Guid FOLDERID_PicturesLibrary = new Guid("A990AE9F-A03B-4e80-94BC-9912D7504104");
        public static Guid FOLDERID_VideosLibrary = new Guid("491E922F-5643-4af4-A7EB-4E7A138D8174");
        public static Guid FOLDERID_RecordedTVLibrary = new Guid("1A6FDBA2-F42D-4358-A798-B74D745926C5");
        public static Guid FOLDERID_HomeGroup = new Guid("52528A6B-B9E3-4add-B60D-588C2DBA842D");
        public static Guid FOLDERID_HomeGroupCurrentUser = new Guid("9B74B6A3-0DFD-4f11-9E78-5F7800F2E772");
        public static Guid FOLDERID_DeviceMetadataStore = new Guid("5CE4A5E9-E4EB-479D-B89F-130C02886155");
        public static Guid FOLDERID_Libraries = new Guid("1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE");
        public static Guid FOLDERID_PublicLibraries = new Guid("48daf80b-e6cf-4f4e-b800-0e69d84ee384");
        public static Guid FOLDERID_UserPinned = new Guid("9e3995ab-1f9c-4f13-b827-48b24b6c7174");
        public static Guid FOLDERID_ImplicitAppShortcuts = new Guid("bcb5256f-79f6-4cee-b725-dc34e402fd46");
        public static Guid FOLDERID_AccountPictures = new Guid("008ca0b1-55b4-4c56-b8a8-4de4b299d3be");
        public static Guid FOLDERID_PublicUserTiles = new Guid("0482af6c-08f1-4c34-8c90-e17ec98b1e17");
        /// <summary>
        /// AppsFolder is a virtual folder listing installed applications; like the other virtual
        /// entries it has no directory behind it.
        /// </summary>
        public static Guid FOLDERID_AppsFolder = new Guid("1e87508d-89c2-42f0-8a7e-645a0f50ca58");
        public static Guid FOLDERID_ApplicationShortcuts = new Guid("A3918781-E5F2-4890-B3D9-A7E54332328C");
        public static Guid FOLDERID_RoamingTiles = new Guid("00BCFC5A-ED94-4e48-96A1-3F6217F21990");
        public static Guid FOLDERID_RoamedTileImages = new Guid("AAA8D5A5-F1D6-4259-BAA8-78E7EF60835E");
        public static Guid FOLDERID_Screenshots = new Guid("b7bede81-df94-4682-a7d8-57a52620b86f");
        public static Guid FOLDERID_CameraRoll = new Guid("AB5FB87B-7CE2-4F83-915D-550846C9537B");
        public static Guid FOLDERID_SkyDrive = new Guid("A52BBA46-E9E1-435f-B3D9-28DAA648C0F6");
        public static Guid FOLDERID_SkyDriveDocuments = new Guid("24D89E24-2F19-4534-9DDE-6A6671FBB8FE");
        public static Guid FOLDERID_SkyDrivePictures = new Guid("339719B5-8C47-4894-94C2-D8F77ADD44A6");
        public static Guid FOLDERID_SkyDriveMusic = new Guid("C3F2459E-80D6-45DC-BFEF-1F769F2BE730");
        public static Guid FOLDERID_SkyDriveCameraRoll = new Guid("767E6811-49CB-4273-87C2-20F355E1085B");
        public static Guid FOLDERID_SearchHistory = new Guid("0D4C3DB6-03A3-462F-A0E6-08924C41B5D4");
        public static Guid FOLDERID_SearchTemplates = new Guid("7E636BFE-DFA9-4D5E-B456-D7B39851D8A9");
        public static Guid FOLDERID_VirtualFolder = new Guid("701DEBFA-AD79-4CFD-9958-7DA53F455D3F");

        /// <summary>
        /// Bind-handler IDs are the first argument to IShellItem.BindToHandler and say what kind of
        /// object to bind to, while the riid argument picks its interface, so the two must match,
        /// for example BHID_SFObject with IID_IShellFolder to open the item as a folder. A
        /// mismatched pair makes the call fail instead of returning a pointer.
        /// </summary>
        public static Guid BHID_SFObject = new Guid("{3981e224-f559-11d3-8e3a-00c04f6837d5}");
        public static Guid BHID_SFUIObject = new Guid("3981e225-f559-11d3-8e3a-00c04f6837d5");
        public static Guid BHID_SFViewObject = new Guid("3981e226-f559-11d3-8e3a-00c04f6837d5");
        public static Guid BHID_Storage = new Guid("3981e227-f559-11d3-8e3a-00c04f6837d5");
        /// <summary>
        /// BHID_Stream binds to the item's content as a COM IStream; BHID_RandomAccessStream is the
        /// counterpart for the Windows Runtime random-access stream interface.
        /// </summary>
        public static Guid BHID_Stream = new Guid("1CEBB3AB-7C10-499a-A417-92CA16C4CB83");
        public static Guid BHID_RandomAccessStream = new Guid("f16fc93b-77ae-4cfe-bda7-a866eea6878d");
        public static Guid BHID_LinkTargetItem = new Guid("3981e228-f559-11d3-8e3a-00c04f6837d5");
        public static Guid BHID_StorageEnum = new Guid("4621A4E3-F0D6-4773-8A9C-46E77B174840");
        public static Guid BHID_Transfer = new Guid("5D080304-FE2C-48fc-84CE-CF620B0F3C53");
        /// <summary>
        /// BHID_PropertyStore binds to the item's IPropertyStore, where property keys like the PKEY
        /// values can be read and, when the handler allows, written.
        /// </summary>
        public static Guid BHID_PropertyStore = new Guid("0384e1a4-1523-439c-a4c8-ab911052f586");
        public static Guid BHID_ThumbnailHandler = new Guid("7b2e650a-8e20-4f4a-b09e-6597afc72fb0");
        /// <summary>
        /// Because it goes through the shell namespace, BHID_EnumItems can list children of virtual
        /// folders such as the Recycle Bin or Computer, which file-system enumeration cannot reach.
        /// </summary>
        public static Guid BHID_EnumItems = new Guid("94f60519-2850-4924-aa5a-d15e84868039");
        /// <summary>
        /// BHID_DataObject binds to an IDataObject for the item, the form clipboard and
        /// drag-and-drop exchanges use.
        /// </summary>
        public static Guid BHID_DataObject = new Guid("B8C0BD9F-ED24-455c-83E6-D5390C4FE8C4");
        public static Guid BHID_AssociationArray = new Guid("bea9ef17-82f1-4f60-9284-4f8db75c3be9");
        public static Guid BHID_Filter = new Guid("38d08778-f557-4690-9ebf-ba54706ad8f7");
        public static Guid BHID_EnumAssocHandlers = new Guid("b8ab0b9c-c2ec-4f7a-918d-314900e6280a");
    }
}
