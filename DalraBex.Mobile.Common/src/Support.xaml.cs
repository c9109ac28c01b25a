/*
 * Code-behind for a support-request page. The constructor fills in the name and email from the
 * signed-in user, and each text change recomputes a submit flag. Submit asks the user to confirm,
 * disables the button and posts a request built from the trimmed editor texts. Each failure type
 * is mapped to an alert with its own error code; on success the page navigates back. A private
 * success flag set by a completed post is read when the page disappears to show a thank-you alert,
 * so the order post, navigate, disappear matters.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json;

using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class Support : ThemedContentPage
  {
    public const string Route = "support";

    /// <summary>
    /// Guards Submit against re-entry while a post is in flight; the finally block clears it
    /// whether the post succeeds or fails.
    /// </summary>
    private bool _submitting = false;
    /// <summary>
    /// Set only after the post returns without throwing; OnDisappearing reads it to decide whether
    /// to show the thank-you alert.
    /// </summary>
    private bool _successful = false;

    /// <summary>
    /// Casts BindingContext, so it relies on the SupportViewModel assigned in the constructor still
    /// being in place.
    /// </summary>
    protected SupportViewModel ViewModel { get => (SupportViewModel)this.BindingContext; }

    public Support()
    {
      InitializeComponent();

      // Assigned before the TextChanged handlers are attached, since every handler writes through
      // ViewModel.
      this.BindingContext = new SupportViewModel();

      // Bind values from App to the text boxes
      this.NameEditor.Text = App.User?.FullName;
      this.EmailEditor.Text = App.User?.Email;

      // Bind function to text changed events
      this.NameEditor.TextChanged += (s, e) => ViewModel.CanSubmit = (this.CanSubmit());
      this.EmailEditor.TextChanged += (s, e) => ViewModel.CanSubmit = (this.CanSubmit());
      this.MessageEditor.TextChanged += (s, e) => ViewModel.CanSubmit = (this.CanSubmit());

      // Selectively set background colors
      if (Xamarin.Forms.Device.RuntimePlatform == Device.iOS)
      {
        // The name and email backgrounds are changed only on iOS; other platforms keep the
        // layout's own colors.
        this.NameLayout.BackgroundColor = Color.White;
        this.EmailLayout.BackgroundColor = Color.White;
      }
    }

    protected override async void OnDisappearing()
    {
      base.OnDisappearing();

      // Because the flag is checked here, the alert appears after Submit's GoToAsync("..") has
      // left the page, and it quotes whatever the email editor holds at that moment.
      if (_successful)
      {
        await this.DisplayAlert("Request Successful",
          $"Thank you for your feedback." +
          $"{Environment.NewLine}We will be responding to your support request via email at " +
          $"the given address, {this.EmailEditor.Text}, as soon as possible.",
          "OK");
      }
    }

    /// <summary>
    /// Example: name "A", email " ", message "x" gives false, because the email is whitespace only.
    /// </summary>
    private bool CanSubmit()
    {
      return (
        !String.IsNullOrWhiteSpace(this.NameEditor.Text) &&
        !String.IsNullOrWhiteSpace(this.EmailEditor.Text) &&
        !String.IsNullOrWhiteSpace(this.MessageEditor.Text)
      );
    }

    public async void Submit(object sender, EventArgs e)
    {
      if (!_submitting)
      {
        const string CONFIRM_TITLE = "DalraBex Mobile";
        string CONFIRM_MESSAGE =
          "Submitting this request will open a support ticket, on behalf of your " +
          "company, with the DalraBex Support Team at Dratelor Studios." +
          $"{Environment.NewLine}{Environment.NewLine}" +
          "Continue submitting you support request? ";

        if (await Shell.Current.DisplayAlert(CONFIRM_TITLE, CONFIRM_MESSAGE, "Yes", "No"))
        {
          // Set only after the user confirms, so answering No leaves the page ready for another
          // tap.
          _submitting = true;
          _successful = false;

          MainThread.BeginInvokeOnMainThread(() =>
          {
            this.SubmitButton.IsEnabled = false;
          });

          // With no signed-in user nothing is posted; the else branch logs out and the code still
          // navigates back below.
          if (App.User is User user)
          {
            try
            {
              var request = new SupportRequest
              {
                UserID = user.ID,
                UserName = App.Username,
                CompanyID = App.CompanyID,
                Name = this.NameEditor.Text?.Trim(),
                Email = this.EmailEditor.Text?.Trim(),
                Message = this.MessageEditor.Text?.Trim()
              };

              // Any exception thrown here skips setting _successful and falls to the first
              // matching catch clause below.
              await App.Service.TryPostObject<SupportRequest>("supportRequest", request, true);
              _successful = true;
            }
            catch (InvalidOperationException ioex)
            {
              // WebException derives from InvalidOperationException, so it is caught by this
              // clause and reported with its numeric status value.
              if (ioex is WebException wex)
                await this.DisplayAlert("Submit Failed",
                  $"Connection to server failed. Please check your connection and try again." +
                  $" (Error Code W-{(int)wex.Status})", "OK");
              else
                await this.DisplayAlert("Submit Failed",
                  $"Connection to server failed. Please check your connection and try again." +
                  $" (Error Code OT-10006)", "OK");
              // Every catch returns, which skips the navigation below and keeps the page open with
              // the user's text for a retry; the finally block still runs.
              return;
            }
            catch (IOException)
            {
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code OT-10002)", "OK");
              return;
            }
            catch (RestException rex)
            {
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code H-{(int)rex.Response.StatusCode})", "OK");
              return;
            }
            catch (SocketException stex)
            {
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code S-{stex.ErrorCode})", "OK");
              return;
            }
            catch (AuthenticationException)
            {
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code OT-10003)", "OK");
              return;
            }
            catch (JsonException)
            {
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code OT-10005)", "OK");
              return;
            }
            catch (OperationCanceledException)
            {
              // TaskCanceledException derives from this type and is also reported here as a
              // timeout.
              await this.DisplayAlert("Submit Failed",
                $"Connection to server timed out. Please check your connection and try again." +
                $" (Error Code OT-10007)", "OK");
              return;
            }
            catch (NullReferenceException)
            {
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code OT-10008)", "OK");
              return;
            }
            catch (Exception ex)
            {
              // Only this catch-all clause logs the exception; the typed clauses above just show
              // an alert.
              await new ErrorLog(ex, "Failed to send support request").SendAsync(true);
              await this.DisplayAlert("Submit Failed",
                $"Connection to server failed. Please check your connection and try again." +
                $" (Error Code OT-10001)", "OK");
              return;
            }
            finally
            {
              // Runs after success and after every failure return, so submitting is possible
              // again.
              _submitting = false;

              MainThread.BeginInvokeOnMainThread(() =>
              {
                // Re-enables the button from the current editor contents, so blank fields keep it
                // disabled.
                this.SubmitButton.IsEnabled = CanSubmit();
              });
            }
          }
          else
            await Login.LogOut(false, null, true);

          // Reached after a successful post or after logout; leaving the page triggers
          // OnDisappearing.
          await Shell.Current.GoToAsync("..");
        }
      }
    }

    public async void Cancel(object sender, EventArgs e)
    {
      const string CONFIRM_TITLE = "DalraBex Mobile";
      const string CONFIRM_MESSAGE =
        "Are you sure you want to cancel this support request? The current message will be " +
        "discarded.";

      // The confirmation is asked whenever the message has any non-whitespace text. An empty or
      // blank message is discarded without asking.
      if (!String.IsNullOrWhiteSpace(this.MessageEditor.Text))
      {
        if (await this.DisplayAlert(CONFIRM_TITLE, CONFIRM_MESSAGE, "Yes", "No"))
          await Shell.Current.GoToAsync("..");
      }
      else
        await Shell.Current.GoToAsync("..");
    }

    private void OnMessageEditorSizeChanged(object sender, System.EventArgs e)
    {
      // HeightRequest of -1 means no request is set; the first laid-out height is pinned once,
      // after which this condition is false and later size changes leave it as is.
      if (MessageEditor.Height > 0 && MessageEditor.HeightRequest == -1)
      {
        MessageEditor.HeightRequest = MessageEditor.Height;
      }
    }
  }
}
