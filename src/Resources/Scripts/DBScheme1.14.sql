-- Its custom action moves the rows of FileTag into FileTag2 and drops FileTag.
CREATE TABLE FileTag2 (
    PKFileTag integer PRIMARY KEY,
    PrimaryKey integer NOT NULL,
    KeyType tinyint NOT NULL,
    IsFolderTagParsed bit,
    KeyNumber int NOT NULL,
    KeyList blob,
    IsUserTagParsed bit NOT NULL DEFAULT 0
);
PRAGMA user_version = 1;
UPDATE Configuration SET Value = '1.14' WHERE Key = 'Database.Version.Version';
