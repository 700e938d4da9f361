/*
 * Loads a named resource from Azure blob storage into a Resource object. GetResource reaches the
 * blob in one of two ways: through a signed query, or through a storage account that
 * GetCloudStorageAccount and GetConfigString resolve. It downloads the blob as text or bytes,
 * follows a text pointer to another blob, and may read metadata from yet another blob. Every
 * failure inside that work is rethrown as one exception. Its message names the setting by account
 * name only, or with key and signature parts removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Web;
using System.Net.Http;
using System.ServiceModel;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace WelvaLix.WorkflowChannel
{
    /// <summary>
    /// Helper class to deal with Azure Storage Accounts to keep the runtime agnostic of the instance role / local host
    /// </summary>
    internal class RuntimeRepository
    {
        public static string VirtualBridgesStorageCacheAssemblies= "WelvaLix.VirtualBridges.Storage.CacheAssemblies";
        /// <summary>
        /// GetResource treats this exact setting name as a storage setting and resolves it through
        /// configuration.
        /// </summary>
        public static string VirtualBridgesStorageSettingName = "WelvaLix.VirtualBridges.Storage.ConnectionString";
        public static string VirtualBridgesStorageContainerNameForAssemblies = "WelvaLix.VirtualBridges.Storage.ContainerForAssemblies";


        /// <summary>
        /// When settingName is neither this key, "UseDevelopmentStorage", nor a string with '='
        /// after its first character, a new empty Resource is returned without touching storage.
        /// metadataName is used only when a blob's metadata location says "user". originalQuery is
        /// used only when it carries both sig and sr.
        /// </summary>
        internal static Resource GetResource(string settingName, string container, string name, bool bIsText = true, string metadataName ="",Dictionary<string,string> originalQuery = null)
        {
            CloudBlockBlob blob = null;
            CloudBlobClient blobClient = null;
            Resource wfResource = new Resource();
            NameValueCollection metadata = null;
            // Declared outside the try so that the catch can report how far pointer and metadata
            // resolution got.
            string xamlLocation = string.Empty;
            string metadataLocation = string.Empty;

            // Thrown before the try, so this argument error reaches the caller unwrapped.
            if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(name))
                throw new System.ArgumentNullException("Resource must have valid container and name arguments.");

            try
            {
                string url;
                CloudStorageAccount storageAccount = null;
                CloudBlobContainer containerInstance;

                // "UseDevelopmentStorage" is not parsed directly here: it has no '=', so
                // GetCloudStorageAccount looks it up as a configuration key.
                if (settingName == VirtualBridgesStorageSettingName
                        || settingName == "UseDevelopmentStorage"
                        || settingName.IndexOf('=') > 0)
                {
                    if (originalQuery!= null && originalQuery.ContainsKey("sig") && originalQuery.ContainsKey("sr"))
                    {   // We have a Sig in the query string, so the blob is addressed directly with the signed query
                        if (originalQuery.ContainsKey("ns") && originalQuery.ContainsKey("repository"))
                        {
                            // Using the blob endpoint directly
                            url = string.Format("https://{0}.blob.core.windows.net/{1}/{2}?{3}",
                                    Uri.EscapeDataString(originalQuery["ns"]), container, name, originalQuery["__fullQuery__"]);
                            blob = new CloudBlockBlob(new Uri(url));
                            // The client is taken from this blob so that later "~/" pointers
                            // resolve against the same endpoint.
                            blobClient = blob.ServiceClient;
                           
                        }
                        else
                        {
                            throw new System.Exception($"Missing some parameters for this security driven query");
                        }
 
                    }
                    else
                    {
                        // Using the storage account
                        storageAccount = GetCloudStorageAccount(settingName);
                        blobClient = storageAccount.CreateCloudBlobClient();
                        // Getting container and blob references only builds addresses; storage is
                        // first contacted by the download below.
                        containerInstance = blobClient.GetContainerReference(container);
                        if (containerInstance == null)
                            throw new System.Exception($"The Container '{container}' in the Repository doesn't exist");

                        blob = containerInstance.GetBlockBlobReference(name);
                        if (blob == null)
                            throw new System.Exception($"The resource '{container}/{name}' in the Repository doesn't exist");
                    }
                    if (bIsText)
                    {
                        // Leading whitespace is trimmed so it cannot hide a pointer prefix.
                        // Trailing whitespace stays, and a non-pointer body is stored in this
                        // trimmed form.
                        string body = blob.DownloadText().TrimStart();
                        if (blob.Properties.ContentType == "text/plain" && (body.StartsWith("https://")
                            || body.StartsWith("~/")))
                        {
                            xamlLocation = body;
                            // Read from the pointer before blob is replaced, so the pointer's
                            // MetadataLocation entry decides where the final metadata comes from.
                            metadata = blob.Metadata.ToNameValueCollection();
                            if (body.StartsWith("~/"))
                            {
                                // Replace removes every "~/" in the body, not only the prefix. For
                                // example, "~/wf/main.xaml" becomes "wf/main.xaml", which is
                                // resolved under the client's base URI.
                                blob = blobClient.GetBlockBlobReference(body.Replace("~/", ""));
                            }
                            else
                            {
                                blob = new CloudBlockBlob(new Uri(body));
                            }

                            wfResource.Body = blob.DownloadText();
                            // Via records the target's address; the pointer's own address is lost
                            // once blob is reassigned.
                            wfResource.Via = blob.Uri;

                            if (metadata.AllKeys.Contains(WfHelper.MetadataLocation)
                                        && !string.IsNullOrEmpty(metadata[WfHelper.MetadataLocation]))
                            {

                                metadataLocation = metadata[WfHelper.MetadataLocation].Trim();
                                // "remote", in any case, switches to the target blob's own
                                // metadata instead of the pointer's. Any value not handled below
                                // leaves the pointer's metadata in place.
                                if (string.Compare(metadataLocation, "remote", true) == 0)
                                {
                                    metadata = blob.Metadata.ToNameValueCollection();
                                }
                                else if (metadataLocation.StartsWith("https://") || metadataLocation.StartsWith("~/"))
                                {
                                    CloudBlockBlob metadataBlob;
                                    if (metadataLocation.StartsWith("~/"))
                                    {
                                        metadataBlob = blobClient.GetBlockBlobReference(metadataLocation.Replace("~/", ""));
                                    }
                                    else
                                    {
                                        metadataBlob = new CloudBlockBlob(new Uri(metadataLocation));
                                    }

                                    // FetchAttributes loads the metadata blob's properties and
                                    // metadata without downloading its content.
                                    metadataBlob.FetchAttributes();
                                    metadata = metadataBlob.Metadata.ToNameValueCollection();
                                }
                                else if (string.Compare(metadataLocation, "user", true) == 0 && !string.IsNullOrEmpty(metadataName))
                                {
                                    // metadataName must be an absolute URI. It replaces
                                    // metadataLocation so that an error message shows the blob
                                    // actually read.
                                    metadataLocation = metadataName;
                                    CloudBlockBlob metadataBlob = new CloudBlockBlob(new Uri(metadataName));
                                    metadataBlob.FetchAttributes();
                                    metadata = metadataBlob.Metadata.ToNameValueCollection();
                                }
                            }

                        }
                        else
                        {
                            wfResource.Body = body;
                            metadata = blob.Metadata.ToNameValueCollection();
                            // Same resolution as for a pointer, except there is no "remote" case;
                            // the blob's own metadata is kept for any other value.
                            if (metadata.AllKeys.Contains(WfHelper.MetadataLocation)
                                && !string.IsNullOrEmpty(metadata[WfHelper.MetadataLocation]))
                            {

                                metadataLocation = metadata[WfHelper.MetadataLocation].Trim();
                                if (metadataLocation.StartsWith("https://") || metadataLocation.StartsWith("~/"))
                                {
                                    CloudBlockBlob metadataBlob;
                                    if (metadataLocation.StartsWith("~/"))
                                    {
                                        metadataBlob = blobClient.GetBlockBlobReference(metadataLocation.Replace("~/", ""));
                                    }
                                    else
                                    {
                                        metadataBlob = new CloudBlockBlob(new Uri(metadataLocation));
                                    }


                                    metadataBlob.FetchAttributes();
                                    metadata = metadataBlob.Metadata.ToNameValueCollection();
                                }
                                else if (string.Compare(metadataLocation, "user", true) == 0 && !string.IsNullOrEmpty(metadataName))
                                {
                                    metadataLocation = metadataName;
                                    CloudBlockBlob metadataBlob = new CloudBlockBlob(new Uri(metadataName));
                                    metadataBlob.FetchAttributes();
                                    metadata = metadataBlob.Metadata.ToNameValueCollection();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Binary resource: the body holds the raw bytes
                        wfResource.Body = blob.DownloadByteArray();
                        // Binary resources neither follow pointers nor consult MetadataLocation.
                        metadata = blob.Metadata.ToNameValueCollection();
                    }
                    // After a pointer was followed, blob is the target, so these properties
                    // describe the target. Metadata, however, may come from the pointer, the
                    // target or a third blob.
                    wfResource.Name = blob.Name;
                    wfResource.ContentType = blob.Properties.ContentType;
                    // A missing LastModified becomes DateTime.MinValue, and the offset part of the
                    // DateTimeOffset is dropped.
                    wfResource.LastModifiedUtc = blob.Properties.LastModified.GetValueOrDefault().DateTime;
                    wfResource.Length = blob.Properties.Length;
                    wfResource.Metadata = metadata;
                    wfResource.Uri = blob.Uri;
                }
            }
            catch (System.Exception ex)
            {
                string reason = ex.InnerException == null ? ex.Message : ex.InnerException.Message;

                // Shrinks the setting to something printable. "AccountName=acct;AccountKey=k"
                // becomes "acct". Without AccountName, parts starting with SharedAccessSignature=
                // or AccountKey= are removed, and a bare configuration key stays as it is.
                // Splitting on the first '=' only keeps values that contain '=' whole.
                var accountNamePart = settingName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(i => i.StartsWith("AccountName="));
                if (accountNamePart != null) settingName = accountNamePart.Split(new char[] { '=' }, 2).LastOrDefault();
                else settingName = string.Join(";", settingName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(i => !i.StartsWith("SharedAccessSignature=") && !i.StartsWith("AccountKey=")));
                if (!string.IsNullOrEmpty(xamlLocation) || !string.IsNullOrEmpty(metadataLocation))
                {

                    xamlLocation = System.Text.RegularExpressions.Regex.Split(xamlLocation, "&sig=")[0];
                    metadataLocation = System.Text.RegularExpressions.Regex.Split(metadataLocation, "&sig=")[0];
                    // Only the message text of the original failure survives; the original
                    // exception is not attached.
                    throw new System.Exception(
                        $@"GetResource failed for [name={name}, container={container}, storage={settingName}, xamlLoc={xamlLocation}, metadataLoc={metadataLocation}]. Reason = {reason}");
                }
                else
                {
                    throw new System.Exception(
                        $@"GetResource '{name}' from storage '{settingName}/{container}' failed. Reason={reason}");
                }
            }
            return wfResource;
        }


        /// <summary>
        /// A name with '=' after its first character is parsed as a connection string itself; any
        /// other name is read as a configuration key. Null or empty input throws
        /// ArgumentNullException, and a key with no value throws NullReferenceException.
        /// </summary>
        internal static CloudStorageAccount GetCloudStorageAccount(string configurationName)
        {
            if (string.IsNullOrEmpty(configurationName))
                throw new ArgumentNullException("configurationName");

            if (configurationName.IndexOf('=') > 0)
                return CloudStorageAccount.Parse(configurationName);

            string connectionString = GetConfigString(configurationName);
            if (string.IsNullOrEmpty(connectionString))
                throw new NullReferenceException(string.Format("The config value of '{0}' is null or empty", configurationName));

            return CloudStorageAccount.Parse(connectionString);

        }


        /// <summary>
        /// appSettings win whenever the key is present, even with an empty value. Otherwise the
        /// Azure role configuration is read when a role environment is available. defaultValue is
        /// returned when no role environment is available or when that lookup throws.
        /// </summary>
        internal static string GetConfigString(string configName, string defaultValue = null)
        {
            if (ConfigurationManager.AppSettings.AllKeys.Contains(configName))
                return ConfigurationManager.AppSettings.Get(configName);

            try
            {
                if (Microsoft.WindowsAzure.ServiceRuntime.RoleEnvironment.IsAvailable)
                {
                    return Microsoft.WindowsAzure.ServiceRuntime.RoleEnvironment.GetConfigurationSettingValue(configName);
                }
                else
                {
                    return defaultValue;
                }
            }
            catch
            {
                return defaultValue;
            }

        }

    }
}
