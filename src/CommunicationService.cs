/*
 * Sends requests to a remote API and returns what it answers. Stamp, page-number,
 * table-of-contents and binder-page responses are saved to temp files and their paths returned;
 * capability, defaults and error-report replies come back as strings. Each of these requests
 * builds an object with licence, install, user and machine details, serializes it to JSON without
 * nulls, and posts "++2", a fresh IV and the encrypted JSON to UrlToApi through one shared
 * HttpClient. Synchronous wrappers block on the async methods. OCR data files listed by the server
 * are downloaded into a folder when missing or outdated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using EasyPDF.Helpers.RedistributableChecker;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace EasyPDF
{
    /// <summary>
    /// Service class to send API call to service provider
    /// </summary>
    public class CommunicationService
    {
        /// <summary>
        /// These methods handle communication with the EasyPDF++ server
        /// </summary>

        internal static string UrlToApiNoSSL = "http://api.stampservice.example/enc.php";
        /// <summary>
        /// Backing field for UrlToApi; null means not yet resolved, so the getter consults the
        /// configuration on the next read.
        /// </summary>
        private static string _urlToApi = null;
        /// <summary>
        /// Resolved lazily, configured value first and the built-in HTTPS address second, then
        /// cached. Assigning null through the setter makes the next read look up the configuration
        /// again.
        /// </summary>
        internal static string UrlToApi {
            get {
                if (_urlToApi == null)
                    _urlToApi = Configuration.Instance.getConfiguration("UrlToApi");
                //Fall back if configurationfile is not loaded
                if (_urlToApi == null)
                    _urlToApi = "https://api.stampservice.example/enc.php";
                return _urlToApi;
            }
            set {
                _urlToApi = value;
            }
        }
        internal static string UrlToOCRData = "https://api.stampservice.example/files/ocr/";
        /// <summary>
        /// One client serves every request in the class, concurrent ones included, so its
        /// one-minute timeout applies to each send, including the chunked page-number requests that
        /// run in parallel.
        /// </summary>
        private static HttpClient client = new HttpClient { Timeout = new TimeSpan(0, 1, 0) };

        /// <summary>
        /// These caches are filled on first use by the helpers below. An empty string counts as a
        /// cached result; only null starts a new lookup.
        /// </summary>
        static string currentUserEmail;
        static string windowsReleaseID;
        static string windowsProductName;
        static string dotNETVersion;

        /// <summary>
        /// Blocks until the stamp request finishes. Because Wait is used, a failure reaches the
        /// caller wrapped in an AggregateException rather than as the EasyPDFException itself.
        /// </summary>
        internal string getStamp(ServiceContract options)
        {
            var task = this.GetStampAsync(options);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Returns the path of a new temp file holding the server's response body, and the caller
        /// owns and must delete that file. A non-success status throws EasyPDFException with code 1
        /// and the timeout message.
        /// </summary>
        internal async Task<string> GetStampAsync(ServiceContract options)
        {

            FileStream dstStream = null;
            string dstFilename = null;

            try
            {
                {
                    // Values in options override the configured licence key and template.
                    // Firstline and Number come from the annex fields of options. The request also
                    // carries user, machine, Windows/.NET and session details gathered by the
                    // helpers further down.
                    StampRequest sc = new StampRequest
                    {
                        Licensekey = options.Licensekey ?? Configuration.Instance.LicenseKey,
                        Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun")),
                        Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier")),
                        Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        User = Environment.UserName + "@" + Environment.UserDomainName,
                        Winversion = GetWindowsAndDotNetversions(),
                        Machinename = Environment.MachineName,
                        Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(),
                        Otherid = GetCurrentUserEmail(),
                        Template = options.Template ?? Configuration.Instance.DefaultTemplate,
                        Firstline = options.AnnexLine,
                        Secondline = options.SecondLine,
                        Number = options.AnnexNumber,
                        Pagecount = options.NumberOfPages,
                        Font = options.Font,
                        FontSize = options.FontSize,
                        ServiceContract = options.ToJObject()
                    };
                    // Null members are left out of the JSON, so an unset option such as Font sends
                    // no key at all.
                    string jsonsc = JsonConvert.SerializeObject(sc, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });

                    // A fresh IV per request. It is placed in plain form after the "++2" prefix,
                    // ahead of the encrypted JSON.
                    string IV;
                    Encryption.GenerateIV_aes(out IV);

                    StringContent stringContent = new StringContent(
                        "++2" + IV + Encryption.Encrypt_aes(jsonsc, IV),
                        Encoding.UTF8, "application/json");
                    using (Task<HttpResponseMessage> postTask = client.PostAsync(UrlToApi, stringContent))
                    {
                        await postTask.ConfigureAwait(continueOnCapturedContext: false);
                        // Only a success status leads to a file. Any other status throws into the
                        // catch below while dstFilename is still null, so there is nothing to
                        // delete.
                        if (postTask.Result.IsSuccessStatusCode)
                        {
                            // The name is assigned before the file is created, so a failure during
                            // creation or copying lets the catch block find and delete the partial
                            // file.
                            dstFilename = Configuration.GetUniqTempFilename();
                            dstStream = File.Create(dstFilename);
                            await postTask.Result.Content.CopyToAsync(dstStream).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        else
                        {
                            throw new EasyPDFException(1, "Ingen internet eller timeout");
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // Only WebException is converted here. Every other exception goes through the next
                // catch and is rethrown unchanged after cleanup.
                throw new EasyPDFException(1, "Ingen internet eller timeout", wex);
            }
            catch (Exception ex1)
            {
                //Clean up on error reponse from webserver
                if (dstFilename != null)
                {
                    // The stream is disposed before the delete, since an open handle would make
                    // File.Delete fail. Nulling it keeps the finally block from touching it again.
                    dstStream?.Dispose();
                    dstStream = null;
                    if (File.Exists(dstFilename)) File.Delete(dstFilename);
                    dstFilename = null;
                }
                throw;
            }
            finally
            {
                // Runs on success as well as failure. After a failure the catch has already nulled
                // the stream, so in practice this closes the fully written file before its path is
                // returned.
                if (dstStream != null)
                {
                    dstStream.Flush();
                    dstStream.Close();
                    dstStream.Dispose();
                }
            }
            return dstFilename;
        }

        /// <summary>
        /// Builds a fresh ServiceContract that carries only the page count and the first page
        /// number. Everything else is left at the contract's defaults.
        /// </summary>
        internal string getNumbers(int firstpage, int numberOfPages)
        {
            ServiceContract options = new ServiceContract();
            options.NumberOfPages = numberOfPages;
            options.PageNumberStart = firstpage;
            return this.getNumbers(options);
        }


        /// <summary>
        /// Returns a temp file path that the caller owns. Requests over 1500 pages are split into
        /// chunks that are fetched in parallel and merged into one file.
        /// </summary>
        internal string getNumbers(ServiceContract options)
        {

            var result = "";
            // Exactly 1500 pages still goes as a single request.
            if (options.NumberOfPages > 1500)
            {
                //Break it into pieces of 1500 pages. 
                int numberOfTasks = options.NumberOfPages / 1500; //1.5K pages per time
                PDFfiles pdfFiles; //List of resulting pages
                // Rounds the chunk count up. For 4000 pages, 4000/1500 = 2, and because 2*1500 <
                // 4000 the count becomes 3 chunks.
                if (numberOfTasks * 1500 < options.NumberOfPages)
                    numberOfTasks++;
                // The +1 makes each earlier chunk at least as large as the remainder left for the
                // last one. For 4000 pages and 3 chunks, 4000/3 + 1 = 1334, giving chunks of 1334,
                // 1334 and 4000 - 2*1334 = 1332.
                int pagesPerTask = options.NumberOfPages / numberOfTasks + 1;


                // One placeholder per chunk, created up front so that each parallel body writes
                // only to its own index.
                pdfFiles = new PDFfiles(); //List of resulting pages
                for (var k = 0; k < numberOfTasks; k++)
                {
                    pdfFiles.Add(new PDFfile());
                }


                // The total and the starting page are saved before the loop, because the loop
                // overwrites both fields on the shared options object.
                int totalPages = options.NumberOfPages;

                int firstPageNB = options.PageNumberStart;

                // The chunk files are deleted also when a chunk request or the merge fails.
                try
                {
                    // Each iteration sets its page range on the shared options and starts
                    // GetNumbersAsync inside the lock. That method builds and serializes its
                    // request before its first await, so the JSON already holds this chunk's range
                    // when the lock is released and the next chunk rewrites options. The wait
                    // happens outside the lock, so the HTTP calls overlap.
                    Parallel.For(
                        0,
                        numberOfTasks,
                        (int i, ParallelLoopState loopState) =>
                        {
                            Task<string> task;
                            lock (options)
                            {
                                if (i == numberOfTasks - 1)
                                {
                                    //On the last task, use the remaining pages, not one page more than required.
                                    options.NumberOfPages = totalPages - (i * pagesPerTask);
                                }
                                else
                                {
                                    options.NumberOfPages = pagesPerTask;
                                }
                                // Example with 4000 pages starting at page 1: chunk index 2 starts
                                // at 2*1334 + 1 = 2669.
                                options.PageNumberStart = i * pagesPerTask + firstPageNB;
                                task = this.GetNumbersAsync(options);
                            }

                            // A failed chunk throws here. Parallel.For gathers the exception and
                            // rethrows it wrapped in an AggregateException, and the finally block
                            // still deletes every chunk file written so far.
                            task.Wait();
                            pdfFiles[i].OriginalFullPathName = task.Result;
                        }
                    ); //Close Parallel.For

                    // Reached only when every chunk succeeded. Afterwards options still holds the
                    // page range of whichever chunk set it last, not the caller's original values.
                    result = pdfFiles.Merge(null, false, true, false, false, true);
                }
                finally
                {
                    // Each chunk file is closed and deleted whether or not the merge worked. A
                    // chunk that never returned has a null path, and File.Exists is false for it.
                    foreach (PDFfile f in pdfFiles)
                    {
                        f.Close();
                        if (File.Exists(f.OriginalFullPathName))
                            File.Delete(f.OriginalFullPathName);
                    }
                }

                pdfFiles.Clear();


                return result;
            }
            else
            {
                // Up to 1500 pages are handled as one blocking request.
                var task = this.GetNumbersAsync(options);
                task.Wait();
                return task.Result;
            }
        }
        /// <summary>
        /// Follows the same request pattern as GetStampAsync, with a page count and starting number
        /// in place of stamp text, and returns a temp file path owned by the caller. Everything up
        /// to PostAsync runs synchronously on the calling thread, which the lock in getNumbers
        /// relies on.
        /// </summary>
        internal async Task<string> GetNumbersAsync(ServiceContract options)
        {
            FileStream dstStream = null;
            string dstFilename = null;
            try
            {
                {
                    PagenumberRequest pnr = new PagenumberRequest
                    {
                        Licensekey = options.Licensekey ?? Configuration.Instance.LicenseKey,
                        Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun")),
                        Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier")),
                        Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        User = Environment.UserName + "@" + Environment.UserDomainName,
                        Winversion = GetWindowsAndDotNetversions(),
                        Machinename = Environment.MachineName,
                        Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(),
                        Otherid = GetCurrentUserEmail(),
                        Template = options.Template ?? Configuration.Instance.DefaultTemplate,
                        Pagecount = options.NumberOfPages,
                        Pagenumbering = options.PageNumberStart,
                        Font = options.Font,
                        FontSize = options.FontSize,
                        ServiceContract = options.ToJObject()
                    };
                    string jsonval = JsonConvert.SerializeObject(pnr, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });
                    string IV;
                    Encryption.GenerateIV_aes(out IV);
                    StringContent stringContent = new StringContent("++2" + IV + Encryption.Encrypt_aes(jsonval, IV),
                        Encoding.UTF8, "application/json");
                    // Here the response message itself is disposed when the block ends, after its
                    // body has been copied to disk.
                    using (HttpResponseMessage responseMessage = await client.PostAsync(UrlToApi, stringContent).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            dstFilename = Configuration.GetUniqTempFilename();
                            dstStream = File.Create(dstFilename);
                            await responseMessage.Content.CopyToAsync(dstStream).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        else
                        {
                            throw new EasyPDFException(1, "Ingen internet eller timeout");
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                throw new EasyPDFException(1, "Ingen internet eller timeout", wex);
            }
            catch (Exception ex1)
            {
                //Clean up on error from web server
                if (dstFilename != null)
                {
                    // Dispose comes before the delete so that the file handle is released first.
                    dstStream?.Dispose();
                    dstStream = null;
                    if (File.Exists(dstFilename)) File.Delete(dstFilename);
                    dstFilename = null;
                }
                throw;
            }
            finally
            {
                // Closes the completed file so that its contents are on disk before the path is
                // returned.
                if (dstStream != null)
                {
                    dstStream.Flush();
                    dstStream.Close();
                    dstStream.Dispose();
                }
            }
            return dstFilename;
        }


        //Get TOC
        public string GetTOC(string tocjson)
        {
            // Waits at most 420000 ms, which is seven minutes. On timeout, only the
            // EasyPDFException reaches the caller while the request itself keeps running in the
            // background.
            var task = this.GetTOCAsync(null, tocjson);
            if (!task.Wait(420000))
                throw new EasyPDFException(1, "Ingen internet eller timeout");
            return task.Result;
        }

        internal string GetTOC(string tocjson, ServiceContract options)
        {
            var task = this.GetTOCAsync(options, tocjson);
            if (!task.Wait(420000))
                throw new EasyPDFException(1, "Ingen internet eller timeout");
            return task.Result;
        }
        internal async Task<string> GetTOCAsync(ServiceContract options, string tocjson)
        {
            FileStream dstStream = null;
            string dstFilename = null;
            // A missing options object becomes an empty ServiceContract, so the licence key and
            // template fall back to the configuration.
            if (options == null) options = new ServiceContract();
            // Parsing happens before the try, so malformed JSON throws the parser's own exception
            // rather than EasyPDFException.
            var jo = JObject.Parse(tocjson);      //No LegalBinder check because we now only care about TOC
            try
            {
                {
                    // Unlike the other requests, no ServiceContract is attached; the parsed TOC
                    // JSON is sent as Legalbinder.
                    TOCRequestJSONBinder lbc = new TOCRequestJSONBinder
                    {
                        Licensekey = options.Licensekey ?? Configuration.Instance.LicenseKey,
                        Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun")),
                        Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier")),
                        Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        User = Environment.UserName + "@" + Environment.UserDomainName,
                        Winversion = GetWindowsAndDotNetversions(),
                        Machinename = Environment.MachineName,
                        Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(),
                        Otherid = GetCurrentUserEmail(),
                        Template = options.Template ?? Configuration.Instance.DefaultTemplate,
                        Legalbinder = jo,
                    };
                    string jsonlb = JsonConvert.SerializeObject(lbc, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });
                    string IV;
                    Encryption.GenerateIV_aes(out IV);
                    StringContent stringContent = new StringContent(
                        "++2" + IV + Encryption.Encrypt_aes(jsonlb, IV),
                        Encoding.UTF8, "application/json");
                    using (HttpResponseMessage responseMessage = await client.PostAsync(UrlToApi, stringContent).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            dstFilename = Configuration.GetUniqTempFilename();
                            dstStream = File.Create(dstFilename);
                            await responseMessage.Content.CopyToAsync(dstStream).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        else
                        {
                            throw new EasyPDFException(1, "Ingen internet eller timeout");
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                throw new EasyPDFException(1, "Ingen internet eller timeout", wex);
            }
            catch (Exception ex1)
            {
                //Clean up on error from web server
                if (dstFilename != null)
                {
                    dstStream?.Dispose();
                    dstStream = null;
                    // Removes the partial file, so a failed call leaves nothing behind in the temp
                    // folder.
                    if (File.Exists(dstFilename)) File.Delete(dstFilename);
                    dstFilename = null;
                }
                throw;
            }
            finally
            {
                if (dstStream != null)
                {
                    dstStream.Flush();
                    dstStream.Close();
                    dstStream.Dispose();
                }
            }
            return dstFilename;
        }

        // GetLegalBinderProjectPage
        public string GetLegalBinderProjectPage(string json)
        {
            var task = this.GetLegalBinderProjectPageAsync(null, json);
            // Bounds the whole call at ten seconds, which is much shorter than the client's
            // one-minute timeout.
            if (!task.Wait(10000))
                throw new EasyPDFException(1, "Ingen internet eller timeout");
            return task.Result;
        }
        internal string GetLegalBinderProjectPage(ServiceContract options, string json)
        {
            var task = this.GetLegalBinderProjectPageAsync(options, json);
            if (!task.Wait(10000))
                throw new EasyPDFException(1, "Ingen internet eller timeout");
            return task.Result;
        }
        internal async Task<string> GetLegalBinderProjectPageAsync(ServiceContract options, string json)
        {
            FileStream dstStream = null;
            string dstFilename = null;
            if (options == null)
                options = new ServiceContract();

            // Parsed outside the try, so invalid JSON surfaces as the parser's exception, not as
            // EasyPDFException.
            var jo = JObject.Parse(json);
            try
            {
                // Sends both the parsed JSON and the options object, together with the template
                // and licence fallbacks from the configuration.
                LegalBinderProjectPageRequest lbc2 = new LegalBinderProjectPageRequest
                {
                    Licensekey = options.Licensekey ?? Configuration.Instance.LicenseKey,
                    Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun")),
                    Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier")),
                    Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    User = Environment.UserName + "@" + Environment.UserDomainName,
                    Winversion = GetWindowsAndDotNetversions(),
                    Machinename = Environment.MachineName,
                    Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(),
                    Otherid = GetCurrentUserEmail(),
                    Template = options.Template ?? Configuration.Instance.DefaultTemplate,
                    Legalbinder = jo,
                    ServiceContract = options.ToJObject()
                };
                string jsonval = JsonConvert.SerializeObject(lbc2, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                });
                string IV;
                Encryption.GenerateIV_aes(out IV);
                StringContent stringContent = new StringContent(
                    "++2" + IV + Encryption.Encrypt_aes(jsonval, IV),
                    Encoding.UTF8, "application/json");
                using (HttpResponseMessage responseMessage = await client.PostAsync(UrlToApi, stringContent).ConfigureAwait(continueOnCapturedContext: false))
                {
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        dstFilename = Configuration.GetUniqTempFilename();
                        dstStream = File.Create(dstFilename);
                        await responseMessage.Content.CopyToAsync(dstStream).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    else
                    {
                        throw new EasyPDFException(1, "Ingen internet eller timeout");
                    }
                }
            }
            catch (WebException wex)
            {
                throw new EasyPDFException(1, "Ingen internet eller timeout", wex);
            }
            catch (Exception ex1)
            {
                //Clean up on error response from web server
                if (dstFilename != null)
                {
                    dstStream?.Dispose();
                    dstStream = null;
                    if (File.Exists(dstFilename)) File.Delete(dstFilename);
                    dstFilename = null;
                }
                throw;
            }
            finally
            {
                if (dstStream != null)
                {
                    // Flush(true) also asks the operating system to write its file buffers through
                    // to disk before the path is returned.
                    dstStream.Flush(true);
                    dstStream.Close();
                    dstStream.Dispose();
                }
            }
            return dstFilename;
        }


        // GetLegalBinderDefaults
        public string GetLegalBinderDefaults(string json)
        {
            var task = this.GetLegalBinderDefaultsAsync(null, json);
            if (!task.Wait(10000))
                throw new EasyPDFException(1, "Ingen internet eller timeout");
            return task.Result;
        }

        internal string GetLegalBinderDefaults(ServiceContract options, string json)
        {
            var task = this.GetLegalBinderDefaultsAsync(options, json);
            if (!task.Wait(10000))
                throw new EasyPDFException(1, "Ingen internet eller timeout");
            return task.Result;
        }
        /// <summary>
        /// Unlike the other binder calls, this one writes no file and returns the response body as
        /// a string, exactly as received and without decryption.
        /// </summary>
        internal async Task<string> GetLegalBinderDefaultsAsync(ServiceContract options, string json)
        {
            FileStream dstStream = null;
            string dstFilename = null;
            if (options == null) options = new ServiceContract();
            var jo = JObject.Parse(json);
            try
            {
                {
                    // Carries no template and no ServiceContract; the parsed JSON is sent as
                    // LegalBinderParams.
                    TOCRequestBinderDefaults lbc2 = new TOCRequestBinderDefaults
                    {
                        Licensekey = options.Licensekey ?? Configuration.Instance.LicenseKey,
                        Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun")),
                        Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier")),
                        Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        User = Environment.UserName + "@" + Environment.UserDomainName,
                        Winversion = GetWindowsAndDotNetversions(),
                        Machinename = Environment.MachineName,
                        Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(),
                        Otherid = GetCurrentUserEmail(),
                        LegalBinderParams = jo
                    };
                    string jsonval = JsonConvert.SerializeObject(lbc2, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });
                    string IV;
                    Encryption.GenerateIV_aes(out IV);
                    StringContent stringContent = new StringContent(
                        "++2" + IV + Encryption.Encrypt_aes(jsonval, IV),
                        Encoding.UTF8, "application/json");

                    using (HttpResponseMessage responseMessage = await client.PostAsync(UrlToApi, stringContent).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            // Returning inside the using block still disposes the response, after
                            // its body has been read.
                            return await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                        }
                        else
                        {
                            throw new EasyPDFException(1, "Ingen internet eller timeout");
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                throw new EasyPDFException(1, "Ingen internet eller timeout", wex);
            }
            catch
            {
                throw;
            }
        }





        /// <summary>
        /// Returns the decrypted capability JSON and blocks the caller until the request finishes.
        /// </summary>
        internal static string getCapabilities()
        {
            return getCapabilitiesJSONEncrypted();
        }

        internal static string getCapabilitiesJSONEncrypted()
        {
            var task = getCapabilitiesJSONEncryptedAsync();
            task.Wait();
            return task.Result;
        }
        /// <summary>
        /// The capability request also carries the UI culture name and a local IPv4 address. Its
        /// reply is decrypted with the same IV that encrypted the request.
        /// </summary>
        internal static async Task<string> getCapabilitiesJSONEncryptedAsync()
        {
            try
            {
                {
                    CapabilityRequest ccr = new CapabilityRequest
                    {
                        Licensekey = Configuration.Instance.LicenseKey,
                        Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun")),
                        Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier")),
                        Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" + Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        User = Environment.UserName + "@" + Environment.UserDomainName,
                        Culture = CultureInfo.CurrentCulture.Name,
                        Winversion = GetWindowsAndDotNetversions(),
                        Machinename = Environment.MachineName.ToString(),
                        LocalIP = GetLocalIPAddress(),
                        Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(),
                        Otherid = GetCurrentUserEmail(),
                    };
                    string jsonval = JsonConvert.SerializeObject(ccr, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });
                    string IV;
                    Encryption.GenerateIV_aes(out IV);
                    StringContent stringContent = new StringContent("++2" + IV + Encryption.Encrypt_aes(jsonval, IV),
                        Encoding.UTF8, "application/json");
                    // The status code is not examined here; whatever body arrives is passed to
                    // Decrypt_aes.
                    HttpResponseMessage responseMessage = await client.PostAsync(UrlToApi, stringContent).ConfigureAwait(continueOnCapturedContext: false);
                    string cap = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                    return Encryption.Decrypt_aes(cap, IV);
                }
            }
            catch (WebException wex)
            {
                // Every failure is wrapped as EasyPDFException code 2, including DNS errors from
                // GetLocalIPAddress and failed decryption.
                throw new EasyPDFException(2, "No internet connection. " + wex.Status.ToString(), wex);
            }
            catch (Exception ex)
            {
                throw new EasyPDFException(2, "No internet connection", ex);
            }
        }





        /// <summary>
        /// Fetches the listing at UrlToOCRData plus a subfolder chosen by traineddatatype. It then
        /// downloads into dstPath each listed file that is missing locally or older than the remote
        /// copy.
        /// </summary>
        internal static async Task downloadTrainedDataAsync(string dstPath, string traineddatatype = "default")
        {
            try
            {
                string ocrsubdir = "";
                // Any unrecognised type name falls through to default, which uses the root folder.
                switch (traineddatatype)
                {
                    case "305":
                        ocrsubdir = "3.05/";
                        break;
                    case "best":
                        ocrsubdir = "LSTMbest/";
                        break;
                    case "fast":
                        ocrsubdir = "LSTMfast/";
                        break;
                    case "default":
                    default:
                        ocrsubdir = "";
                        break;
                }
                {
                    HttpResponseMessage responseMessage = await client.GetAsync(UrlToOCRData + ocrsubdir).ConfigureAwait(continueOnCapturedContext: false);
                    string response = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                    //Download traineddata files
                    var jo = JObject.Parse(response);
                    var filestobedownloaded = new List<string>();

                    //Compare the modification dates of the local trained data files with the remote files.
                    foreach (var x in jo.Children())
                    {
                        var prop = (JProperty)x;
                        // Names that resolve outside dstPath, such as ..\x or an absolute path,
                        // are skipped.
                        if (!IsPathInsideFolder(dstPath, prop.Name))
                            continue;
                        if (File.Exists(Path.Combine(dstPath, prop.Name)))
                        {
                            var lastLocalModifiedDate = File.GetLastWriteTime(Path.Combine(dstPath, prop.Name));
                            DateTime remoteLastModifiedDate;
                            // An existing file is replaced only when the remote value parses as a
                            // date later than the local write time. An unparsable date keeps the
                            // local copy. TryParse uses the current culture.
                            if (DateTime.TryParse(prop.Value.ToString(), out remoteLastModifiedDate) && lastLocalModifiedDate < remoteLastModifiedDate)
                                filestobedownloaded.Add(prop.Name);
                        }
                        else
                        {
                            // A file that is missing locally is always fetched, whatever its date
                            // says.
                            filestobedownloaded.Add(prop.Name);
                        }
                    }

                    //Download files that were not there or are newer remotely
                    foreach (var fileToBeDownloaded in filestobedownloaded)
                    {
                        try
                        {
                            // A new WebClient is used for each file, and each file is written
                            // straight to its final path.
                            using (var webClient = new WebClient())
                                await webClient.DownloadFileTaskAsync(new Uri(UrlToOCRData + ocrsubdir + fileToBeDownloaded), Path.Combine(dstPath, fileToBeDownloaded)).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (UnauthorizedAccessException uax)
                        {
                            // Access errors are reported to the server before being rethrown.
                            submitErrorReportEncrypted(uax);
                            throw;
                        }
                        catch (WebException wex)
                        {
                            // The loop stops at the first failed file; files already downloaded
                            // stay in place.
                            throw new EasyPDFException(2, "OCR data not downloaded. "+wex.Status.ToString(), wex);
                        }
                        catch (Exception ex)
                        {
                            throw new EasyPDFException(2, "OCR data not downloaded", ex);
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // The outer handlers wrap anything thrown above in another EasyPDFException code
                // 2, including the EasyPDFException from a failed file.
                throw new EasyPDFException(2, "No internet connection. " + wex.Status.ToString(), wex);
            }
            catch (Exception ex)
            {
                throw new EasyPDFException(2, "No internet connection", ex);
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares prefixes case-insensitively. The base
        /// gets a trailing separator, so C:\data2\f is not counted as inside C:\data. Example:
        /// folder C:\data with ..\x resolves to C:\x, which gives false. A null or empty folder
        /// means the current directory. Any exception, such as illegal characters in the name,
        /// counts as outside.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string fileName)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(folder ?? "", fileName));
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Use this for unhandled exceptions.

        public static event EventHandler<Exception> ErrorReportEvent;
        /// <summary>
        /// Subscribers see the exception first, with a null sender. If a handler throws, that
        /// exception is reported before the original one. Returns the server's decrypted reply.
        /// </summary>
        public static string submitErrorReport(Exception ex, PDFfile pdfFile = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            if (ErrorReportEvent != null)
            {
                try
                {
                    ErrorReportEvent(null, ex);
                }
                catch (Exception ex2)
                {
                    submitErrorReportEncrypted(ex2);
                }
            }
            return submitErrorReportEncrypted(ex, pdfFile, callerName, callerLineNumber);
        }
        /// <summary>
        /// The caller's name and line are filled in automatically at each call site unless passed
        /// explicitly, as submitErrorReport does to forward its own caller's values.
        /// </summary>
        private static string submitErrorReportEncrypted(Exception report, PDFfile pdfFile = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            // A null report still sends, using a placeholder exception.
            if (report == null) report = new Exception("no exception provided");
            string result;
            try
            {
                {
                    SubmitErrorReportRequest sc = new SubmitErrorReportRequest();

                    sc.Licensekey = Configuration.Instance.LicenseKey;
                    sc.Firstrundate = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("firstrun"));
                    sc.Uuid = WebUtility.UrlEncode(Configuration.Instance.getConfiguration("uniqIdentifier"));
                    // The version text adds the process bitness: 8-byte pointers mean x64.
                    sc.Version = ":ui:" + Configuration.Instance.CurrentUIVersion + ":dll:" +
                            Assembly.GetExecutingAssembly().GetName().Version.ToString() + " " + (IntPtr.Size == 8 ? "x64" : "x86");
                    sc.User = Environment.UserName + "@" + Environment.UserDomainName;
                    sc.Winversion = GetWindowsAndDotNetversions();
                    sc.Machinename = Environment.MachineName;
                    // Error reports send every environment variable, plus library and
                    // redistributable versions, instead of the single session value used by the
                    // other requests.
                    sc.Environment = Environment.Version.ToString() + " " + getEnvironmentVariables(true) + 
                        " dllversion=" + GetDLLVersions() + " redists=" + GetRedistributablesInstalled();
                    sc.Otherid = GetCurrentUserEmail();
                    sc.Errorreport = "Callername: " + callerName + " CallerLineNumber: " + callerLineNumber.ToString() + " ";
                    // An EasyPDFException reports its ErrorMsg and the wrapped original exception.
                    // Any other type reports its type, HResult, source, target method, message and
                    // stack.
                    if (report is EasyPDFException)
                    {
                        var ex = report as EasyPDFException;
                        sc.Errorreport += "EasyPDFxception: " + ex.ErrorMsg + " - " + ex.Message + " - " + ex.OriginalException?.Message + " - " + ex.OriginalException?.StackTrace + "\n\t - ToString():" + ex.ToString();
                    }
                    else
                    {
                        sc.Errorreport +=
                            $"{  report.GetType().ToString() } ({ report.HResult.ToString()}): { report.Source } -- { report.TargetSite?.ToString() }";
                        sc.Errorreport += $"\n\t -- { report.Message }\n\t -- { report.StackTrace }\n\t - ToString():{ report.ToString() }";
                    }

                    if (report.InnerException != null)
                    {
                        // From here on, report points at the inner exception when there is one, so
                        // the IOException test below looks one or two levels down. An
                        // EasyPDFException wrapping an IOException matches, and so does a bare
                        // IOException with no inner.
                        report = report.InnerException;
                    }

                    if (pdfFile != null)
                    {
                        sc.Errorreport +=
                            $"\n\t --- PDFFile: { pdfFile.OriginalFullPathName}\n\t\t annexline:{pdfFile.AnnexLine} secondline:{pdfFile.SecondLine} pagecount:{pdfFile.PageCount}";
                        sc.Errorreport += $"\n\t\t flags: stamp={pdfFile.MustApplyStamp} pagenumber={ pdfFile.MustApplyPageNumbers} ocr={ pdfFile.MustOCRScan}";
                        // For I/O failures, the names of processes that hold the file open are
                        // appended.
                        if (report is IOException || report.InnerException is IOException)
                        {
                            sc.Errorreport += "\n\t\t processer: ";
                            var lockingProcesses = EasyPDF.Helpers.FileLockingInfo.GetProcessesLockingFile(pdfFile.OriginalFullPathName);
                            foreach (var process in lockingProcesses)
                                sc.Errorreport += process + " // ";
                        }
                    }

                    string jsonval = JsonConvert.SerializeObject(sc, Formatting.Indented, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    });

                    string IV;
                    Encryption.GenerateIV_aes(out IV);
                    StringContent stringContent = new StringContent(
                        "++2" + IV + Encryption.Encrypt_aes(jsonval, IV), Encoding.UTF8, "application/json");
                    // Blocks on each async call with Wait, so this method is synchronous
                    // throughout.
                    Task<HttpResponseMessage> responseDataTask = client.PostAsync(UrlToApi, stringContent);
                    responseDataTask.Wait();
                    Task<string> responseContentsTask = responseDataTask.Result.Content.ReadAsStringAsync();
                    responseContentsTask.Wait();
                    // The reply is decrypted with the IV used for this request.
                    result = Encryption.Decrypt_aes(responseContentsTask.Result, IV);
                }
            }
            catch (WebException wex)
            {
                try
                {
                    // Before throwing, the failure is appended to a log in the temp folder. Errors
                    // while writing that log are swallowed, so the EasyPDFException is still
                    // thrown.
                    using (var sw = new StreamWriter(Path.Combine(Path.GetTempPath(), "PDFpp.extra.log"), true))
                    {
                        sw.WriteLine(wex.ToString());
                    }
                }
                catch { }
                throw new EasyPDFException(2, "No internet connection. "+wex.Status.ToString(), wex);
            }
            catch (Exception ex)
            {
                try
                {
                    using (var sw = new StreamWriter(Path.Combine(Path.GetTempPath(), "PDFpp.extra.log"), true))
                    {
                        sw.WriteLine(ex.ToString());
                    }
                }
                catch { }
                throw new EasyPDFException(2, "No internet connection", ex);
            }
            return result;
        }



        /// <summary>
        /// Posts already-built content to UrlToApi as it is, with no encryption and no status
        /// check, and returns the body as a string.
        /// </summary>
        internal static async Task<string> getweb(HttpContent content)
        {
            {
                HttpResponseMessage responseMessage = await client.PostAsync(UrlToApi, content).ConfigureAwait(continueOnCapturedContext: false);
                string response = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                return response;
            }
        }

        //Helper methods
        private static string GetWindowsAndDotNetversions()
        {
            try
            {
                // Produces text of the form product, release, then .NET:version. Any failure falls
                // back to Environment.OSVersion.
                return GetWindowsProductName() + " " + GetWindowsReleaseID() + " .NET:" + Get45PlusFromRegistry();
            }
            catch
            {
                return Environment.OSVersion.ToString();
            }
        }

        private static string GetWindowsProductName()
        {
            try
            {
                // A missing key makes GetValue return null, so ToString throws and the catch
                // caches an empty string. Either way the lookup is not retried.
                if (windowsProductName == null)
                    windowsProductName = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "").ToString();
            }
            catch
            {
                windowsProductName = "";
            }
            return windowsProductName;
        }
        private static string GetWindowsReleaseID()
        {
            try
            {
                // Cached the same way as the product name, with an empty string standing for an
                // unknown release.
                if (windowsReleaseID == null)
                    windowsReleaseID = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "").ToString();
            }
            catch
            {
                windowsReleaseID = "";
            }
            return windowsReleaseID;
        }

        //Check what .Net versions are installed. .Net 4.8 has Release=528040
        private static string Get45PlusFromRegistry()
        {
            try
            {
                if (dotNETVersion == null)
                {
                    // Reads the 32-bit registry view. The first threshold met from the top wins:
                    // Release 461814 is below 528040 but at least 461808, so it reports 4.7.2.
                    using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                    {
                        if (ndpKey != null && ndpKey.GetValue("Release") != null && int.TryParse(ndpKey.GetValue("Release").ToString(), out int releaseKey))
                        {
                            if (releaseKey >= 528040)
                                dotNETVersion = "4.8 or later";
                            else if (releaseKey >= 461808)
                                dotNETVersion = "4.7.2";
                            else if (releaseKey >= 461308)
                                dotNETVersion = "4.7.1";
                            else if (releaseKey >= 460798)
                                dotNETVersion = "4.7";
                            else if (releaseKey >= 394802)
                                dotNETVersion = "4.6.2";
                            else if (releaseKey >= 394254)
                                dotNETVersion = "4.6.1";
                            else if (releaseKey >= 393295)
                                dotNETVersion = "4.6";
                            else if (releaseKey >= 379893)
                                dotNETVersion = "4.5.2";
                            else if (releaseKey >= 378675)
                                dotNETVersion = "4.5.1";
                            else if (releaseKey >= 378389)
                                dotNETVersion = "4.5";
                        }
                    }
                }
            }
            catch
            {
                dotNETVersion = null;
            }

            // A Release below 378389, a missing key or an error all leave null here. The fallback
            // text then replaces it and is cached like a found version.
            if (dotNETVersion == null)
            {
                dotNETVersion = "No .NET 4.5 or later version detected";
            }

            return dotNETVersion;
        }



        /// <summary>
        /// Without all, returns only SESSIONNAME, which may be null and then adds nothing when
        /// concatenated. With all, returns every variable as KEY:VALUE followed by ##. Errors give
        /// an empty string.
        /// </summary>
        private static string getEnvironmentVariables(bool all = false)
        {
            try
            {
                if (!all)
                    return Environment.GetEnvironmentVariable("SESSIONNAME");
                else
                {
                    var result = "";
                    foreach (DictionaryEntry d in Environment.GetEnvironmentVariables())
                    {
                        result += d.Key?.ToString()+":"+d.Value?.ToString() + "##";
                    }
                    return result;
                }
            }
            catch
            {
                return "";
            }
        }

        internal static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "0.0.0.1";
        }


        private static string GetCurrentUserEmail()
        {
            //Get email from Active directory. Note that WindowsIdentity will not work when using NTLM SSO!!
            try
            {
                // Set to an empty string before the lookup starts, so a lookup that times out or
                // fails is never retried, and an empty string is returned from then on.
                if (currentUserEmail == null)
                {
                    currentUserEmail = "";
                    //Directory lookup does not have a timeout
                    var task = System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            return UserPrincipal.Current.EmailAddress;
                        }
                        catch
                        {
                            return "";
                        }
                    });

                    //Return result if timeout does not occur
                    if (task.Wait(TimeSpan.FromSeconds(1)))
                        currentUserEmail = task.Result;
                }
            }
            catch
            {
                currentUserEmail = "";
            }
            return currentUserEmail;
        }

        private static string GetDLLVersions()
        {
            // Keys are added in order until the first failure, and entries added before it are
            // kept. The output looks like key=value;key=value.
            Dictionary<string, string> dllversions = new Dictionary<string, string>();

            try
            {
                dllversions.Add("syncPDFBaseDllAssembly", Assembly.GetAssembly(typeof(Syncfusion.PdfBaseAssembly)).ToString());
                dllversions.Add("syncPDFBaseDllPath", Assembly.GetAssembly(typeof(Syncfusion.PdfBaseAssembly)).Location);
                dllversions.Add("syncPDFBaseDllVersion", Assembly.GetAssembly(typeof(Syncfusion.PdfBaseAssembly)).GetName().Version.ToString());
                dllversions.Add("syncPDFOCRDllAssembly", Assembly.GetAssembly(typeof(Syncfusion.OCRProcessor.OCRProcessor)).ToString());
                dllversions.Add("syncPDFOCRDllPath", Assembly.GetAssembly(typeof(Syncfusion.OCRProcessor.OCRProcessor)).Location);
                dllversions.Add("syncPDFOCRDllVersion", Assembly.GetAssembly(typeof(Syncfusion.OCRProcessor.OCRProcessor)).GetName().Version.ToString());
                dllversions.Add("NewtonDllAssembly", Assembly.GetAssembly(typeof(Newtonsoft.Json.JsonSerializer)).ToString());
                dllversions.Add("NewtonDllPath", Assembly.GetAssembly(typeof(Newtonsoft.Json.JsonSerializer)).Location);
                dllversions.Add("NewtonDllVersion", Assembly.GetAssembly(typeof(Newtonsoft.Json.JsonSerializer)).GetName().Version.ToString());
            }
            catch
            {
                ;
            }

            return string.Join(";", dllversions.Select(x => x.Key + "=" + x.Value));
        }

        private static string GetRedistributablesInstalled()
        {
            // One entry per RedistributablePackageVersion value, written as +Name when installed
            // and -Name when not, joined with semicolons.
            Dictionary<string, string> redists = new Dictionary<string, string>();

            foreach (RedistributablePackageVersion prv in Enum.GetValues(typeof(RedistributablePackageVersion)))
            {
                redists.Add(prv.ToString(), RedistributablePackage.IsInstalled(prv) ? "+" : "-");
            }

            return string.Join(";", redists.Select(x => x.Value + x.Key));
        }

        internal static PDFActions JSONtoPDFActions(string inputjson)
        {
            // Populates a new PDFActions from JSON. Properties that are missing or null in the
            // JSON keep the object's defaults, and unknown ones are ignored.
            PDFActions cliActions = new PDFActions();
            JsonConvert.PopulateObject(inputjson, cliActions, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            });
            return cliActions;
        }

        /// <summary>
        /// Nulls are included here, so the output lists every property even when it is unset.
        /// </summary>
        internal static string PDFActionstoJSON(PDFActions cliActions)
        {
            //Return actions as serialized object
            return JsonConvert.SerializeObject(cliActions, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include,
                MissingMemberHandling = MissingMemberHandling.Ignore
            });
        }
    }
}
