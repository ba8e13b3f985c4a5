/*
 * Uploads a screenshot file to Imgur as a base64 form field. On success it copies the returned
 * link to the clipboard and shows a toast carrying it; otherwise it shows an error toast with the
 * service's error text or the exception message.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sdrv;

namespace Dordatia.Moon
{
    static class Uploader
    {
        internal static async Task UploadScreenshot(string path)
        {
            // Counts uploads in progress; the finally block decrements it whether the upload
            // succeeds, fails or throws.
            MainWindow.Uploads++;
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Authorization", "Client-ID YOUR_IMGUR_CLIENT_ID");
                try
                {
                    var collection = new NameValueCollection
                    {
                        {"image", Convert.ToBase64String(File.ReadAllBytes(path))}
                    };
                    var answer = await client.UploadValuesTaskAsync(new Uri("https://api.imgur.com/3/upload"), collection);

                    // The response is parsed as JSON, where success selects data.link and failure
                    // shows data.error.
                    JObject obj = JObject.Parse(new StreamReader(new MemoryStream(answer)).ReadToEnd());
                    if ((bool)obj["success"])
                    {
                        string url = (string)obj["data"]["link"];
                        System.Windows.Clipboard.SetDataObject(url);
                        new ToastWindow(10, "Got link!", "Now paste the link wherever you want.", path, true)
                            {Link = url}.Show();
                    }
                    else
                    {
                        ToastWindow.ShowUploadErrorToast((string) obj["data"]["error"]);
                    }
                }
                catch (Exception exception)
                {
                    // File, network and parsing errors are shown as a toast and not rethrown.
                    ToastWindow.ShowUploadErrorToast(exception.Message);
                }
                finally
                {
                    MainWindow.Uploads--;
                }
            }
        }
    }
}
