-- In database FileStreamWpfHttp, which has a FILESTREAM filegroup. The loader's INSERT leaves [file]
-- out, and its default 0x gives the row a value whose PathName() the loader then opens.
USE [FileStreamWpfHttp];
CREATE TABLE [dbo].[media]
(
    [mediaId] uniqueidentifier ROWGUIDCOL NOT NULL PRIMARY KEY,
    [fileName] nvarchar(256) NOT NULL,
    [contentType] nvarchar(256) NOT NULL,
    [file] varbinary(max) FILESTREAM NULL DEFAULT 0x
);
