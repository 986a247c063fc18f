-- Its custom action fills the ids from the path mapper and names unnamed faces.
ALTER TABLE Folder ADD COLUMN MediaObjectFolderId integer NOT NULL DEFAULT 0;
PRAGMA user_version = 1;
UPDATE Configuration SET Value = '1.15' WHERE Key = 'Database.Version.Version';
