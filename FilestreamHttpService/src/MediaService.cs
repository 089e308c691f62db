using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Win32.SafeHandles;

namespace FilestreamHttpService
{
    public class MediaService : System.Web.UI.Page
    {
        /// <summary>
        /// 512 KB per block, e.g. a 10 MB file is sent in 20 writes.
        /// </summary>
        private const int blockSize = 1024 * 512;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Get the file name
            string fileName = Request.QueryString["fileName"];

            // Get a SQL connection.
            var builder = new SqlConnectionStringBuilder();
            builder["Data Source"] = "(local)";
            builder["Integrated Security"] = true;
            builder["Initial Catalog"] = "FileStreamWpfHttp";
            using SqlConnection conn = new SqlConnection(builder.ConnectionString);
            conn.Open();

            // Start transaction.
            using SqlTransaction txn = conn.BeginTransaction();

            // Get the media server record by the Name of the file.
            SqlCommand cmd = new SqlCommand(
                @"SELECT [file].PathName(), [contentType], GET_FILESTREAM_TRANSACTION_CONTEXT() FROM dbo.media WHERE fileName = @fileName;",
                conn,
                txn);
            cmd.Parameters.Add("@fileName", System.Data.SqlDbType.VarChar).Value = (object)fileName ?? DBNull.Value;
            using SqlDataReader dataReader = cmd.ExecuteReader(CommandBehavior.SingleRow);
            if (!dataReader.Read()) { Response.StatusCode = 404; return; }
            SqlString fileDataPath = dataReader.GetSqlString(0);
            SqlString contentType = dataReader.GetSqlString(1);
            SqlBinary fileDataTxCtx = dataReader.GetSqlBinary(2);
            dataReader.Close();

            // Initialize the FileStream object.
            using SafeFileHandle fileHandle = SqlFilestream.SqlNativeClient.OpenSqlFilestream(fileDataPath.Value, SqlFilestream.SqlNativeClient.DesiredAccess.READ, SqlFilestream.SqlNativeClient.OpenOptions.NONE, fileDataTxCtx.Value, (uint)fileDataTxCtx.Value.Length, new SqlFilestream.SqlNativeClient.LARGE_INTEGER_SQL(0L));
            // The handle is only valid while the transaction that produced the context is open, so
            // the read loop must finish before the commit below.
            using FileStream sqlFileStream = new FileStream(fileHandle, FileAccess.Read);
            byte[] buffer = new byte[blockSize];

            // Disable buffering for better progressive video download performance.
            Response.Buffer = false;

            // Set the content type.
            Response.ContentType = contentType.Value;

            // Read the content of the file and send to the media player.
            int n;
            // Each pass reads up to 524,288 bytes; Read returns 0 only at end of file, so a short
            // read just sends a smaller block.
            while ((n = sqlFileStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                Response.OutputStream.Write(buffer, 0, n);
                // With buffering off, each flush pushes the block to the client at once, letting
                // playback start before the whole file is read.
                Response.Flush();
            }

            // Close the streams, commit the transaction.
            sqlFileStream.Close();
            // Both the stream and the raw handle are closed before committing, as the FILESTREAM
            // handle is bound to this transaction.
            fileHandle.Close();
            txn.Commit();
            conn.Close();
        }
    }
}
