-- Tables as they stood before 1.14 (FileTag2 comes with 1.14, Folder.MediaObjectFolderId with 1.15).
CREATE TABLE Drive (
    PKDrive integer PRIMARY KEY,
    DriveName nvarchar NOT NULL,
    IsConnected bit NOT NULL,
    VolumeId nvarchar,
    IsSlowDevice bit NOT NULL
);
CREATE TABLE File (
    PKFile integer PRIMARY KEY AUTOINCREMENT,
    FKFolder integer NOT NULL,
    FileName nvarchar NOT NULL,
    Extension nvarchar NOT NULL,
    FileSize integer NOT NULL,
    FileModificationTime datetime NOT NULL,
    FileCreationTime datetime NOT NULL,
    MediaKindString nvarchar NOT NULL,
    EventName nvarchar NOT NULL,
    Guid nvarchar NOT NULL,
    AddedTime datetime NOT NULL,
    State int NOT NULL,
    ThumbnailState int NOT NULL,
    ItemCreationTimeSource tinyint NOT NULL,
    Rating int NOT NULL,
    Title nvarchar,
    IsHidden bit,
    Latitude real,
    Longitude real
);
CREATE TABLE Folder (
    PKFolder integer PRIMARY KEY,
    FKDrive integer NOT NULL,
    FolderName nvarchar NOT NULL
);
CREATE TABLE Playlist (
    PKPlaylist integer PRIMARY KEY,
    Name nvarchar NOT NULL,
    TypeAsNumber int NOT NULL,
    SortingMode int NOT NULL
);
CREATE TABLE PlaylistFile (
    PKPlaylistFile integer PRIMARY KEY,
    FKPlaylist integer NOT NULL,
    FKFile integer NOT NULL,
    Position int NOT NULL
);
-- Playlist.OnRemoveDependentEntitiesFromContext only detaches a deleted playlist's files: the store removes them.
CREATE TRIGGER PlaylistDeleted AFTER DELETE ON Playlist
BEGIN
    DELETE FROM PlaylistFile WHERE FKPlaylist = old.PKPlaylist;
END;
-- An erased file leaves the albums and playlists it was in.
CREATE TRIGGER FileDeleted AFTER DELETE ON File
BEGIN
    DELETE FROM PlaylistFile WHERE FKFile = old.PKFile;
END;
-- A deleted file, face, person, face group, slideshow, place or share leaves the rows that point
-- at it (a person its faces and groups, a slideshow its Property rows, scoped by key, and so on):
-- their keys are never given out again.
CREATE TABLE Slideshow (
    PKSlideshow integer PRIMARY KEY AUTOINCREMENT,
    Name nvarchar NOT NULL,
    SlideDuration integer,
    VolumeMix int,
    OpeningTitle nvarchar,
    ClosingTitle nvarchar,
    ThemeGuid nvarchar,
    TemplateLabel nvarchar,
    IsPanAndZoomDisabled bit,
    Kind smallint NOT NULL,
    Pages integer NOT NULL,
    ProjectGuid nvarchar,
    SkipIntroSlide bit NOT NULL,
    SkipOutroSlide bit NOT NULL,
    CreationTime datetime,
    ModificationTime datetime
);
CREATE TABLE SlideshowFile (
    PKSlideshowFile integer PRIMARY KEY,
    FKSlideshow integer NOT NULL,
    FKFile integer NOT NULL,
    Position int NOT NULL,
    TrimBegin integer,
    TrimEnd integer
);
CREATE TABLE FolderConfiguration (
    PKFolderConfiguration integer PRIMARY KEY,
    FolderName nvarchar NOT NULL,
    FKDrive integer NOT NULL,
    IsHidden bit,
    MediaKindString nvarchar NOT NULL
);
-- Drive.OnRemoveDependentEntitiesFromContext only detaches a deleted drive's folders and folder
-- configurations: the store removes them, and the files of those folders.
CREATE TRIGGER DriveDeleted AFTER DELETE ON Drive
BEGIN
    DELETE FROM File WHERE FKFolder IN (SELECT PKFolder FROM Folder WHERE FKDrive = old.PKDrive);
    DELETE FROM Folder WHERE FKDrive = old.PKDrive;
    DELETE FROM FolderConfiguration WHERE FKDrive = old.PKDrive;
END;
CREATE TABLE Configuration (
    PKConfiguration integer PRIMARY KEY,
    Key nvarchar NOT NULL,
    Value nvarchar
);
CREATE TABLE Property (
    PKProperty integer PRIMARY KEY,
    Scope nvarchar NOT NULL,
    Key nvarchar NOT NULL,
    Storage blob,
    StorageType int NOT NULL
);
CREATE TABLE Face (
    PKFace integer PRIMARY KEY AUTOINCREMENT,
    FKFile integer NOT NULL,
    FKPerson integer NOT NULL,
    Guid nvarchar NOT NULL,
    State int NOT NULL,
    Location nvarchar NOT NULL,
    IsManual bit,
    FKMatchingFace integer NOT NULL,
    MatchingScore real NOT NULL
);
CREATE TABLE Person (
    PKPerson integer PRIMARY KEY AUTOINCREMENT,
    FKKeyFace integer NOT NULL,
    PersonName nvarchar NOT NULL
);
CREATE TABLE FaceGroup (
    PKGroup integer PRIMARY KEY AUTOINCREMENT,
    GroupName nvarchar NOT NULL,
    SortingMode int NOT NULL
);
CREATE TABLE FaceGroupPerson (
    PKGroupPerson integer PRIMARY KEY,
    FKGroup integer NOT NULL,
    FKPerson integer NOT NULL
);
CREATE TABLE Tag (
    PKTag integer PRIMARY KEY,
    TagName nvarchar NOT NULL,
    TagOccurrence integer NOT NULL,
    TagType int NOT NULL
);
CREATE TABLE FileTag (
    PKFileTag integer PRIMARY KEY,
    FKFile integer NOT NULL,
    FKTag integer NOT NULL
);
CREATE TABLE SmartAlbum (
    PKSmartAlbum integer PRIMARY KEY,
    Name nvarchar NOT NULL,
    AlbumType int NOT NULL,
    SortMode int NOT NULL,
    Keywords nvarchar
);
CREATE TABLE SmartAlbumTag (
    PKSmartAlbumTag integer PRIMARY KEY,
    FKSmartAlbum integer NOT NULL,
    FKTag integer NOT NULL,
    TagType int NOT NULL,
    TagState int NOT NULL
);
CREATE TABLE Place (
    PKPlace integer PRIMARY KEY AUTOINCREMENT,
    City nvarchar,
    County nvarchar,
    Region nvarchar,
    StateDistrict nvarchar,
    State nvarchar,
    Country nvarchar,
    CountryCode nvarchar,
    OriginalName nvarchar NOT NULL,
    DisplayName nvarchar NOT NULL
);
CREATE TABLE PlaceFile (
    PKPlaceFile integer PRIMARY KEY,
    FKPlace integer NOT NULL,
    FKFile integer NOT NULL,
    IsMaster bit NOT NULL
);
CREATE TABLE Share (
    PKShare integer PRIMARY KEY AUTOINCREMENT,
    ShareId nvarchar NOT NULL,
    EMail nvarchar,
    ShareLink nvarchar,
    ShareDescription nvarchar,
    ShareKind int NOT NULL
);
CREATE TABLE ShareFile (
    PKShareFile integer PRIMARY KEY,
    FKShare integer NOT NULL,
    FKFile integer NOT NULL,
    FileId nvarchar NOT NULL
);
CREATE VIEW FileGroupedByMediaKindView AS
SELECT Drive.PKDrive AS PKDrive, Folder.PKFolder AS PKFolder, Drive.IsConnected AS IsConnected,
    File.MediaKindString AS MediaKindString, Drive.VolumeId AS VolumeId, Drive.DriveName AS DriveName,
    Folder.FolderName AS FolderName, (File.State & 2) <> 0 AS IsEdited, COUNT(*) AS ItemCount
FROM File
    JOIN Folder ON File.FKFolder = Folder.PKFolder
    JOIN Drive ON Folder.FKDrive = Drive.PKDrive
GROUP BY Drive.PKDrive, Folder.PKFolder, File.MediaKindString, (File.State & 2) <> 0;
PRAGMA user_version = 1;
INSERT INTO Configuration (Key, Value) VALUES ('Database.Version.Version', '1.0');
