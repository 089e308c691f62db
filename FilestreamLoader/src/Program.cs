/*
 * Stores one local media file in the database. It inserts a media row inside a transaction, then
 * asks the server for that row's file path and transaction context. It opens a write handle from
 * these, copies the local file through it in blocks, and commits so the row and the file data are
 * saved together.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace FilestreamLoader
{
    internal class Program
    {
        /// <summary>
        /// Copy buffer size: 512 × 1024 = 524,288 bytes per read and write.
        /// </summary>
        private const Int32 blockSize = 512 * 1024;

        private static void Main()
        {
            const String contentType = "video/x-ms-wmv";
            const String filePath = @"..\..\..\..\..\Media\";
            const String fileName = "IntroToFilestream.wmv";

            var connectionStringBuilder = new SqlConnectionStringBuilder
                {
                    { "Data Source", "(local)" },
                    { "Integrated Security", true },
                    { "Initial Catalog", "FileStreamWpfHttp" }
                };

            var sqlConnection = new SqlConnection(connectionStringBuilder.ConnectionString);
            sqlConnection.Open();
            // A transaction is needed because GET_FILESTREAM_TRANSACTION_CONTEXT gives a context
            // only inside one, and the handle opened later writes under it.
            SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();

            // The same GUID keys the inserted row and is used again to select that row.
            Guid mediaId = Guid.NewGuid();


            var command = new SqlCommand(
                @"INSERT [dbo].[media]([mediaId], [fileName], [contentType]) VALUES( @mediaId, @fileName, @contentType);",
                sqlConnection, sqlTransaction);

            command.Parameters.Add("@mediaId", SqlDbType.UniqueIdentifier).Value = mediaId;
            command.Parameters.Add("@fileName", SqlDbType.NVarChar, 256).Value = fileName;
            command.Parameters.Add("@contentType", SqlDbType.NVarChar, 256).Value = contentType;
            command.ExecuteNonQuery();

            command = new SqlCommand(
                @"SELECT [file].PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT() FROM [dbo].[media] WHERE [mediaId] = @mediaId;",
                sqlConnection, sqlTransaction);

            command.Parameters.Add("@mediaId", SqlDbType.UniqueIdentifier).Value = mediaId;

            SqlDataReader sqlDataReader = command.ExecuteReader(CommandBehavior.SingleRow);
            sqlDataReader.Read();

            // The path name and the transaction context together name the data that the native
            // call opens.
            var pathName = sqlDataReader.GetSqlString(0);
            var transactionContext = sqlDataReader.GetSqlBinary(1);
            sqlDataReader.Close();

            // Opens the data for writing with no options and a zero allocation size; the returned
            // handle is then wrapped in a FileStream.
            var handle = SqlFilestream.SqlNativeClient.OpenSqlFilestream(pathName.Value, SqlFilestream.SqlNativeClient.DesiredAccess
                                                                                             .WRITE, SqlFilestream
                                                                                                         .SqlNativeClient
                                                                                                         .OpenOptions.NONE,
                                                          transactionContext.Value, (UInt32) transactionContext.Value.Length,
                                                          new SqlFilestream.SqlNativeClient.LARGE_INTEGER_SQL(0));

            var sqlLargeValueFile = new FileStream(handle, FileAccess.Write);
            var clientFile = new FileStream(filePath + fileName, FileMode.Open, FileAccess.Read);

            var buffer = new Byte[blockSize];
            Int32 bytesRead;
            // Read returns 0 at end of file; a 1,300,000-byte file reads 524,288, then 524,288,
            // then 251,424, then 0.
            while ((bytesRead = clientFile.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Writing only bytesRead keeps leftover bytes from an earlier, fuller block out of
                // the last write.
                sqlLargeValueFile.Write(buffer, 0, bytesRead);
            }
            // The write handle is closed before Commit so that everything written through it is
            // part of the committed transaction.
            sqlLargeValueFile.Close();
            clientFile.Close();
            sqlTransaction.Commit();
            sqlConnection.Close();
        }
    }
}
