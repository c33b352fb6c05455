/*
 * Talks to a MoveIT server through one MoveITConnector, which is built once from the address and
 * credentials and kept for the object's life. IsOnline, UploadFile and DownloadAndRemoveFiles each
 * log in again before working. They turn any exception into a failed MessageResponse instead of
 * letting it escape, except IsOnline when it is asked to throw. Downloads move files: each one is
 * written under the local folder and then deleted on the server. Logout revokes the token in the
 * shared ConnectionInfo, if there is one, and disposes the connector, so it must be the last call.
 */
using CORE.Repositories;
using CORE.RequestAndResponses;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorveTia.SyncSide
{
    public class MoveItDataAccess
    {
        private readonly MoveITConnector.ConnectionInfo Info;
        private readonly MoveITConnector Connector;

        public MoveItDataAccess(string address, string userName, string password)
        {
            Info = new MoveITConnector.ConnectionInfo { ApiUrlBase = address, UserName = userName, Password = password };
            Connector = new MoveITConnector(Info);
        }

        public MessageResponse IsOnline(bool throwException)
        {
            try
            {
                Connector.Login();
                return MessageResponse.IsSuccessful();
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the caught exception with its stack trace intact.
                if (throwException)
                    throw;

                return MessageResponse.HasFailed(ex.Message);
            }
        }

        //node is the MoveIT folder id
        public MessageResponse UploadFile(string fileName, string node)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(fileName);
            }
            catch (Exception ex)
            {
                // A file that cannot be read fails without the StopError prefix that MoveIT
                // failures get below.
                return MessageResponse.HasFailed(ex.Message);
            }

            try
            {
                //A failure of MoveIT itself stops the upload of the other journals.
                Connector.Login();
                Connector.Uploadfile<JObject>($"folders/{node}/files", Path.GetFileName(fileName), bytes).GetAwaiter().GetResult();
                return MessageResponse.IsSuccessful();
            }
            catch (Exception ex)
            {
                return MessageResponse.HasFailed("StopError: " + ex.Message);
            }
        }

        public MessageResponse DownloadAndRemoveFiles(string node, string location)
        {
            try
            {
                Connector.Login();
                var listing = Connector.GetAsync<JObject>($"folders/{node}/files").GetAwaiter().GetResult();
                // An item is deleted only after its bytes were written. An exception stops the
                // loop, and files handled before it stay moved.
                foreach (JObject item in listing.Get("items"))
                {
                    var id = item.Get("id").Value<string>();
                    var bytes = Connector.DownloadFile($"folders/{node}/files/{id}/download").GetAwaiter().GetResult();
                    // Only the name part of the server's file name is kept, so the file goes
                    // straight into location. An existing file of that name is overwritten.
                    File.WriteAllBytes(Path.Combine(location, Path.GetFileName(item.Get("name").Value<string>())), bytes);
                    Connector.DeleteAsync($"files/{id}").GetAwaiter().GetResult();
                }

                return MessageResponse.IsSuccessful();
            }
            catch (Exception ex)
            {
                return MessageResponse.HasFailed(ex.Message);
            }
        }

        public void Logout()
        {
            if (!string.IsNullOrEmpty(Info.Token))
            {
                try
                {
                    var revoke = new Dictionary<string, string> { { "token", Info.Token } };
                    Connector.PostBase("token/revoke", revoke, MoveITConnector.PostContentType.FormUrlData).GetAwaiter().GetResult();
                }
                catch
                {
                    //A token that is not revoked runs out by itself.
                }
            }

            Connector.Dispose();
        }
    }
}
