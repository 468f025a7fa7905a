/*
 * Runs the device sign-in for Cloud. It starts a device challenge and opens the browser to confirm
 * its code. It then polls until the code is approved, declined or expired, stores the credentials
 * and starts a sync. The busy flag and account controls are held for the whole flow and released
 * before the sync begins.
 */
using System.Net.Http;
using System.Text.Json;
using Belretor.Core.Cloud;
using Belretor.Desktop.Cloud;
using Belretor.Desktop.Localization;

namespace Belretor.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Connects this computer through the browser: Cloud issues a code, the writer confirms it there, and the
    /// credentials this window polls for go to the credential store, or stay for this session when it refuses.
    /// </summary>
    private async Task SignInCloudAsync()
    {
        // Ignores the call when Cloud is not set up, while another sign-in or sign-out runs, or
        // when already signed in.
        if (cloudApi == null || cloudVault == null || cloudSigningIn || cloudSigningOut || cloudCredentials != null)
        {
            return;
        }

        cloudSigningIn = true;
        Settings.CloudControls.SetAccountBusy(true);
        // Cancels when either the window's Cloud lifetime or the current session ends.
        using var signIn = CancellationTokenSource.CreateLinkedTokenSource(cloudLifetime.Token, cloudSession!.Token);
        try
        {
            var challenge = await cloudApi.StartDeviceAsync(new CloudDeviceStart(Environment.MachineName), signIn.Token);
            RefreshCloudConnection(L10n.F("Confirm the code {0} in your browser to connect this computer.", challenge.UserCode));
            // The leading slash puts the page at the root of the Manage host, or of the API host
            // when there is no Manage link.
            OpenLink(new Uri(cloudLinks!.Manage ?? cloudLinks.Api!, "/cloud/connect?code=" + Uri.EscapeDataString(challenge.UserCode)));
            CloudDeviceToken token;
            do
            {
                // Waits at least 1 s between polls, and polls at least once even if the code has
                // already expired.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, challenge.IntervalSeconds)), signIn.Token);
                token = await cloudApi.PollDeviceAsync(new CloudDevicePoll(challenge.DeviceCode), signIn.Token);
            }
            while (token.Status == "pending" && DateTimeOffset.UtcNow < challenge.ExpiresAt);
            // Anything but an approval carrying an access token, author and device is reported as
            // expired or declined.
            if (token is not { Status: "approved", AccessToken: { } access, AuthorId: { } author, DeviceId: { } device })
            {
                RefreshCloudConnection("The sign-in code expired or was declined. Choose Sign in to try again.");
                return;
            }

            var credentials = new CloudCredentials(author, device, access);
            if (File.Exists(SignedOutPath))
            {
                File.Delete(SignedOutPath);
            }
            // If the store refuses, the credentials stay in memory for this session only.
            cloudSessionOnly = !await cloudVault.WriteAsync(credentials, cloudLifetime.Token);
            cloudCredentials = credentials;
            cloudApi.SetCredentials(credentials);
            RefreshCloudConnection();
        }
        catch (Exception error) when (error is HttpRequestException or CloudApiException or JsonException or InvalidDataException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // Shows no message once credentials are set or while the window is shutting down.
            if (cloudCredentials == null && !cloudLifetime.IsCancellationRequested)
            {
                RefreshCloudConnection("Sign-in did not finish. Try again when you are online; local writing remains available.");
            }
        }
        finally
        {
            cloudSigningIn = false;
            Settings.CloudControls.SetAccountBusy(false);
        }

        if (cloudCredentials != null)
        {
            await RefreshAndSyncCloudAsync();
        }
    }
}
