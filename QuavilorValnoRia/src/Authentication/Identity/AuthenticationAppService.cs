using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Quavilor.Security.Cryptography;
using Quavilor.Foundation.Diagnostics;


namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// An App Service running in background within the same package.
    /// It tries to decrypt data using TPM cryptography service.
    /// You may talk to it using AppServiceConnection.
    /// </summary>
    public class AuthenticationAppService
    {
        /// <summary>
        /// Request key the decrypt handler expects; sender and responder must use the same string.
        /// </summary>
        public static readonly string DecryptAuthenticationDataKey = "DecryptAuthenticationData";

        /// <summary>
        /// Must match the app service name declared for this package, otherwise OpenAsync does not
        /// succeed.
        /// </summary>
        private const string AuthenticationAppServiceName = "secondaryauthenticationfactorservice";

        public static AuthenticationAppService Create()
        {
            return new AuthenticationAppService();
        }



        /// <summary>
        /// Requests to decrypt data. It sends an AppServiceRequest 
        /// with DecryptAuthenticationData Key and Base64Encoded string as value, and returns decrypted data.
        /// </summary>
        /// <param name="encryptedData"> Data that should be decrypted.</param>
        /// <returns>Decrypted data</returns>
        public async Task<byte[]> RequestDecryptData(byte[] encryptedData)
        {
            LogManager.Instance.Write("In");
            byte[] decryptedData = null;
            try
            {
                // A null input skips the call and returns null, the same result as any failure.
                if (encryptedData != null)
                {
                    ValueSet message = new ValueSet();
                    string base64 = Convert.ToBase64String(encryptedData);
                    message.Add(DecryptAuthenticationDataKey, base64);

                    ValueSet response = await SendMessage(message);
                    if (response != null)
                    {
                        // Takes the first entry of the response regardless of its key, so a
                        // response holding anything other than the single "Result" entry can yield
                        // the wrong value.
                        object value = response.FirstOrDefault().Value;
                        if (value != null)
                        {
                            // A value that is not valid Base64 throws here and is logged, and null
                            // is returned.
                            decryptedData = Convert.FromBase64String(value.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
            return decryptedData;
        }

        /// <summary>
        /// Responds to decryption request.
        /// Returns plain data string.
        /// </summary>
        /// <param name="encryptedBase64String">Encrypted data that were encoded by Base64.</param>
        /// <returns>ValueSet with an Result key and Base64Encoded plain data</returns>
        public ValueSet ResponseDecryptData(string encryptedBase64String)
        {
            LogManager.Instance.Write("In");
            ValueSet retValue = new ValueSet();
            try
            {
                if (!string.IsNullOrEmpty(encryptedBase64String))
                {
                    // Decrypts with the key named by AuthenticationManager.TpmKeyName; the 32
                    // passed below is the expected size argument of the decrypt call.
                    TpmCryptography tpm = TpmCryptography.Create();

                    byte[] encryptedData = Convert.FromBase64String(encryptedBase64String);

                    byte[] decryptedData = tpm.Decrypt(AuthenticationManager.TpmKeyName, encryptedData, string.Empty, 32, false);

                    // LastError is logged but never checked; a failed decrypt surfaces only if
                    // Decrypt returns null and the Base64 conversion below throws.
                    LogManager.Instance.Write("Decrypt Last Error = 0x" + tpm.LastError.ToString("X"));

                     // Convert decrypted data to base 64 encoded string.
                    string responseString = Convert.ToBase64String(decryptedData);

                    // Empty or failed input leaves the ValueSet empty, which the requester reads
                    // as a null value and turns into a null result.
                    retValue.Add("Result", responseString);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }

            return retValue;
        }

        public static async Task<ValueSet> SendMessage(ValueSet requestMessage)
        {
            ValueSet responseMessage = null;
            LogManager.Instance.Write();
            AppServiceConnection connection = new AppServiceConnection();
            try
            {
                connection.AppServiceName = AuthenticationAppServiceName;
                // The connection targets this same package, so the service must run in the current
                // package family.
                connection.PackageFamilyName = Package.Current.Id.FamilyName;

                var status = await connection.OpenAsync();

                LogManager.Instance.Write("AppServiceConnectionStatus status:" + status.ToString());

                if (status == AppServiceConnectionStatus.Success)
                {
                    var appServiceResult = await connection.SendMessageAsync(requestMessage);

                    // A non-success response status can still carry no message; in that case null
                    // is returned.
                    if (appServiceResult.Message != null)
                    {
                        responseMessage = appServiceResult.Message;
                    }

                    LogManager.Instance.Write("AppServiceResponse status:" + appServiceResult.Status.ToString());
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
            finally
            {
                // Disposed on every path, so the connection is never reused; each request opens a
                // new one.
                connection.Dispose();
            }
            connection = null;
            return responseMessage;
        }
    }
}
