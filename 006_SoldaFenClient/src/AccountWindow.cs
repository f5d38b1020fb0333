/*
 * Runs account registration, password reset and account-security screens in one window by
 * rebuilding a single stack panel for each step. Each step method calls Begin to clear the panel,
 * then adds labels, inputs and buttons. On success, a button's handler posts a request through the
 * API client and passes the server's response (a challenge, grant or codes) to the next step
 * method. All button work goes through Run, which disables the window while a request is pending
 * and shows listed exception types in an error dialog. A one-second timer invokes whatever _tick
 * the current step set, which is how resend buttons count down.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using Microsoft.Win32;
using SoldaFen.Client.Services;
using SoldaFen.Contracts;
using SoldaFen.Application.Services;
using SoldaFen.DesignSystem.Dialogs;

namespace SoldaFen.Client;

public sealed class AccountWindow:Window{
    private readonly SoldaFenApiClient _api;
    private readonly StackPanel _panel=new(){Margin=new Thickness(28)};
    /// <summary>
    /// Runs for the window's whole lifetime but does nothing unless a step has set _tick; the
    /// Closed handler stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// Holds at most one per-second callback, so only one countdown can be live; Begin resets it to
    /// null so a callback from a replaced screen never updates a removed button.
    /// </summary>
    private Action? _tick;
    /// <summary>
    /// Every user-visible string, including server error messages, is passed through
    /// ClientLanguage.Text before display.
    /// </summary>
    private static string T(string value)=>ClientLanguage.Text(value);
    /// <summary>
    /// Set only by Completed, after a password reset, password change or email change succeeds, so
    /// the code that opened the window can act on the "sign in again" outcome.
    /// </summary>
    public bool SessionChanged{get;private set;}
    /// <summary>
    /// mode "register" opens the password-only form when registration is Password and the
    /// email-verified form otherwise; "reset" opens the email-code reset; any other value loads the
    /// profile after the window loads, through Run so a failed fetch shows the error dialog.
    /// </summary>
    public AccountWindow(SoldaFenApiClient api,string mode,PublicRegistrationMode registration=PublicRegistrationMode.Email){
        _api=api;
        Title=T(mode=="register"?"Create account":mode=="reset"?"Reset password":"Account security");
        // Capping MaxHeight at the desktop work area keeps the window on screen; the scroll viewer
        // set below carries anything taller.
        Width=590;Height=730;MinWidth=490;MinHeight=450;MaxHeight=SystemParameters.WorkArea.Height;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty,"Brush.Background.Root");
        SetResourceReference(ForegroundProperty,"Brush.Text.Primary");
        var scrollViewer=new ScrollViewer{Content=_panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Content=scrollViewer;
        _timer.Tick+=(_,_)=>_tick?.Invoke();
        _timer.Start();
        // Stopping the timer and dropping _tick and the controls on close keeps tick callbacks
        // from running against a closed window.
        Closed+=(_,_)=>{_timer.Stop();_tick=null;_panel.Children.Clear();};
        if(mode=="register"&&registration==PublicRegistrationMode.Password)PasswordRegistration();
        else if(mode=="register")RegistrationStart();else if(mode=="reset")ResetStart();
        else Loaded+=async(_,_)=>await Run(Profile);
    }
    /// <summary>
    /// Every screen change starts here, so each step begins with an empty panel and no active
    /// countdown.
    /// </summary>
    private void Begin(string heading){_panel.Children.Clear();_tick=null;Text(heading,true);}
    private void Text(string value,bool heading=false)=>_panel.Children.Add(new TextBlock{Text=T(value),TextWrapping=TextWrapping.Wrap,FontSize=heading?23:14,Margin=new Thickness(0,heading?8:4,0,10)});
    /// <summary>
    /// Adds a caption, then the box; the automation name repeats the caption so screen readers
    /// announce the field. max becomes MaxLength, e.g. 6 for verification codes, 64 for usernames,
    /// 254 by default.
    /// </summary>
    private TextBox Field(string name,int max=254){Text(name);var box=new TextBox{MaxLength=max,Margin=new Thickness(0,0,0,12)};AutomationProperties.SetName(box,T(name));_panel.Children.Add(box);return box;}
    /// <summary>
    /// Same layout as Field but with a PasswordBox and a default limit of 128; "Current password"
    /// boxes pass 1024.
    /// </summary>
    private PasswordBox Secret(string name,int max=128){Text(name);var box=new PasswordBox{MaxLength=max,Margin=new Thickness(0,0,0,12)};AutomationProperties.SetName(box,T(name));_panel.Children.Add(box);return box;}
    /// <summary>
    /// Click handlers go through Run, so every action gets the disabled window and the error dialog
    /// handling.
    /// </summary>
    private Button Button(string name,Func<Task> action){var button=new Button{Content=T(name),Margin=new Thickness(0,4,0,8),Padding=new Thickness(12,8,12,8)};button.Click+=async(_,_)=>await Run(action);_panel.Children.Add(button);return button;}
    /// <summary>
    /// Disabling the whole window blocks double submission while the action is awaited, and finally
    /// re-enables it whether the action succeeded or threw. Only the five listed exception types
    /// become a dialog; IOException and UnauthorizedAccessException cover the recovery-code file
    /// save. Other exceptions are not caught here.
    /// </summary>
    private async Task Run(Func<Task> action){IsEnabled=false;try{await action();}catch(Exception ex)when(ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or UnauthorizedAccessException){var dialog=new MythErrorDialog{Owner=this,Title=Title,Message=T(ex.Message),AcceptLabel=T("OK")};dialog.ShowDialog();}finally{IsEnabled=true;}}
    /// <summary>
    /// Lets each call site name only the path and the request and response types.
    /// </summary>
    private Task<TResponse> Post<TRequest,TResponse>(string path,TRequest request)=>_api.AccountPostAsync<TRequest,TResponse>(path,request);
    /// <summary>
    /// Remaining seconds round up and never go below zero. With the resend time 2.3 s away, the
    /// button reads "Resend code (3s)" and stays disabled; once the time passes, left is 0, the
    /// button is enabled and the plain label returns. The immediate call sets this state before the
    /// first timer tick.
    /// </summary>
    private void Cooldown(Button button,DateTimeOffset at,string label){_tick=()=>{var left=Math.Max(0,(int)Math.Ceiling((at-DateTimeOffset.UtcNow).TotalSeconds));button.IsEnabled=left==0;button.Content=left>0?$"{T(label)} ({left}s)":T(label);};_tick();}
    private void PasswordRegistration(){
        Begin("Create a password-only account");
        Text("Username must be 8-64 characters: letters, digits, dot, underscore or hyphen.",false);
        var username=Field("Username",64);
        Text("Password must be 8-128 visible ASCII characters without spaces; common weak passwords are not allowed.",false);
        var password=Secret("Password");var confirm=Secret("Confirm password");
        // A bulleted list inside a flow document, so the three warnings wrap as separate items.
        var warnings=new List{MarkerStyle=TextMarkerStyle.Disc,Padding=new Thickness(20,0,0,0)};
        foreach(var warning in new[]{
            "Email verification is currently disabled. You can register with a username and password. Keep your password safe: if you forget it before verifying an email, even an administrator cannot recover it.",
            "When email verification is enabled, new accounts will verify an email during registration.",
            "Your existing account will keep working. Sign in with your username and password, then link and verify an email in Account security to enable password recovery."})
            warnings.ListItems.Add(new ListItem(new Paragraph(new Run(T(warning))){Margin=new Thickness(0,0,0,5)}));
        var document=new FlowDocument(warnings){PagePadding=new Thickness(0),FontSize=14};
        document.SetResourceReference(FlowDocument.ForegroundProperty,"Brush.Text.Primary");
        // Not focusable and without its own scrollbar, so the list reads as static text and the
        // outer scroll viewer does the scrolling.
        _panel.Children.Add(new FlowDocumentScrollViewer{Document=document,Focusable=false,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled});
        var acknowledgement=new CheckBox{Content=T("I understand that I cannot recover my password before verifying an email."),Margin=new Thickness(0,4,0,12)};
        _panel.Children.Add(acknowledgement);
        // The checkbox value is also sent to the server in the request, along with both password
        // entries.
        var submit=Button("Create account",async()=>{
            var result=await Post<PasswordRegistrationRequest,AuthResponse>("api/auth/register/password",new PasswordRegistrationRequest(username.Text,password.Password,confirm.Password,acknowledgement.IsChecked==true));
            // Password boxes are cleared only after a successful post; on failure Run shows the
            // error and the entries stay for correction.
            password.Clear();confirm.Clear();
            Begin("Account created.");Button("Back to sign in",()=>{Close();return Task.CompletedTask;});
        });
        // The submit button starts disabled and follows the checkbox: checking enables it,
        // unchecking disables it again.
        submit.IsEnabled=false;
        acknowledgement.Checked+=(_,_)=>submit.IsEnabled=true;acknowledgement.Unchecked+=(_,_)=>submit.IsEnabled=false;
    }
    private void RegistrationStart(){
        Begin("Step 1: Verify your email");
        Text("Username must be 8-64 characters: letters, digits, dot, underscore or hyphen.",false);
        var username=Field("Username",64);var address=Field("Email");
        Button("Send verification code",async()=>{
            var challenge=await Post<RegistrationStartRequest,ChallengeResponse>("api/auth/register/start",new RegistrationStartRequest(username.Text,address.Text,ClientLanguage.Current));
            // Username and masked email are captured as strings here so the next screen, and every
            // resend, can show them after Begin removes the inputs.
            RegistrationFinish(challenge,username.Text,AccountSecurityService.MaskEmail(address.Text));
        });
    }
    private void RegistrationFinish(ChallengeResponse challenge,string username,string maskedEmail){
        Begin("Step 2: Complete registration");
        // Expiry is shown in local time in the short date and time ("g") format.
        Text(username);Text(maskedEmail??"");Text(challenge.Message);Text("This code expires in 15 minutes. Do not share it with anyone.");Text(challenge.ExpiresAtUtc.LocalDateTime.ToString("g"));
        var code=Field("Verification code",6);
        Text("Password must be 8-128 visible ASCII characters without spaces; common weak passwords are not allowed.",false);
        var password=Secret("Password");var confirm=Secret("Confirm password");
        // Success moves straight to the one-time recovery code screen; SessionChanged is not set
        // on this path.
        Button("Create account",async()=>{var result=await Post<RegistrationFinishRequest,RegistrationResult>("api/auth/register/finish",new RegistrationFinishRequest(challenge.ChallengeId,code.Text,password.Password,confirm.Password));password.Clear();confirm.Clear();ShowCodes(result.RecoveryCodes);});
        // A resend redraws this screen with the new challenge, so later verify, resend and
        // cooldown use its ChallengeId and ResendAtUtc.
        var resend=Button("Resend code",async()=>{var next=await Post<ResendChallengeRequest,ChallengeResponse>("api/auth/resend",new ResendChallengeRequest(challenge.ChallengeId));RegistrationFinish(next,username,maskedEmail);});
        Cooldown(resend,challenge.ResendAtUtc,"Resend code");
        // Returns to step 1 with new, empty inputs; the earlier values are not carried back.
        Button("Back to edit username or email",()=>{RegistrationStart();return Task.CompletedTask;});
    }
    private void ShowCodes(string[] codes){
        Begin("Save your recovery codes");
        Text("Each recovery code can be used once. Save them offline. They will not be shown again.");
        // Codes are shown one per line in a read-only monospaced box so they can be selected and
        // copied.
        var box=new TextBox{Text=string.Join(Environment.NewLine,codes),IsReadOnly=true,AcceptsReturn=true,FontFamily=new System.Windows.Media.FontFamily("Consolas"),MinHeight=240,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        _panel.Children.Add(box);
        Button("Copy",()=>{Clipboard.SetText(box.Text);return Task.CompletedTask;});
        // Writes only when the save dialog returns true; cancelling does nothing. File errors
        // surface through Run's dialog.
        Button("Download recovery codes",()=>{var dialog=new SaveFileDialog{FileName="SoldaFen-Recovery-Codes.txt",Filter="Text (*.txt)|*.txt"};if(dialog.ShowDialog(this)==true)File.WriteAllText(dialog.FileName,"SoldaFen — keep these recovery codes private.\n\n"+box.Text);return Task.CompletedTask;});
        Button("I have saved my recovery codes",()=>{Close();return Task.CompletedTask;});
    }
    /// <summary>
    /// recovery selects the recovery-code form; the default shows the email-code form. Both paths
    /// end in ResetFinish with a grant.
    /// </summary>
    private void ResetStart(bool recovery=false){
        Begin("Reset password");
        var username=Field("Username",64);
        if(recovery){
            var code=Field("Recovery code",128);
            Button("Verify",async()=>{
                var grant=await Post<RecoveryResetRequest,ResetGrantResponse>("api/auth/reset/recovery",new RecoveryResetRequest(username.Text,code.Text,ClientLanguage.Current));ResetFinish(grant);
            });
            // The return stops the email-code buttons below from also being added to the recovery
            // form.
            Button("Use email instead",()=>{ResetStart(false);return Task.CompletedTask;});return;
        }
        Button("Send verification code",async()=>{var challenge=await Post<ResetStartRequest,ChallengeResponse>("api/auth/reset/start",new ResetStartRequest(username.Text,ClientLanguage.Current));ResetVerify(challenge);});
        Button("Cannot access email? Use a recovery code",()=>{ResetStart(true);return Task.CompletedTask;});
    }
    /// <summary>
    /// Mirrors the registration verify screen: a verified code yields a grant for ResetFinish, a
    /// resend redraws this screen with the new challenge and its cooldown, and the last button
    /// switches to the recovery-code form.
    /// </summary>
    private void ResetVerify(ChallengeResponse c){Begin("Verification code");Text(c.Message);Text("This code expires in 15 minutes. Do not share it with anyone.");var code=Field("Verification code",6);Button("Verify",async()=>{var grant=await Post<VerifyEmailCodeRequest,ResetGrantResponse>("api/auth/reset/verify",new VerifyEmailCodeRequest(c.ChallengeId,code.Text));ResetFinish(grant);});var resend=Button("Resend code",async()=>{var challenge=await Post<ResendChallengeRequest,ChallengeResponse>("api/auth/resend",new ResendChallengeRequest(c.ChallengeId));ResetVerify(challenge);});Cooldown(resend,c.ResendAtUtc,"Resend code");Button("Cannot access email? Use a recovery code",()=>{ResetStart(true);return Task.CompletedTask;});}
    /// <summary>
    /// The grant's id and token from the verify step are sent with the new password; success leads
    /// to Completed.
    /// </summary>
    private void ResetFinish(ResetGrantResponse grant){Begin("Reset password");Text("Password must be 8-128 visible ASCII characters without spaces; common weak passwords are not allowed.",false);var password=Secret("New password");var confirm=Secret("Confirm password");Button("Reset password",async()=>{await Post<ResetFinishRequest,SecurityActionResponse>("api/auth/reset/finish",new ResetFinishRequest(grant.GrantId,grant.Token,password.Password,confirm.Password));password.Clear();confirm.Clear();Completed();});}
    private void Completed(){Begin("Completed. Please sign in again.");Text("Verify your email and save recovery codes in Account security so you can recover your account later.");SessionChanged=true;Button("Back to sign in",()=>{Close();return Task.CompletedTask;});}
    /// <summary>
    /// Begin runs only after the profile fetch returns, so if the fetch throws, the previous screen
    /// stays in place and Run shows the error.
    /// </summary>
    private async Task Profile(){
        var p=await _api.GetAccountProfileAsync(default);Begin("Account security");Text(p.Username);Text(p.MaskedEmail??"No email bound");Text(p.EmailVerified?"Verified":"Not verified");if(p.MustChangePassword)Text("Change your initial password before continuing.");
        Text("Change password",true);var current=Secret("Current password",1024);var pass=Secret("New password");var confirm=Secret("Confirm password");Text("Password must be 8-128 visible ASCII characters without spaces; common weak passwords are not allowed.",false);
        Button("Change password",async()=>{await Post<ChangePasswordRequest,SecurityActionResponse>("api/account/password",new ChangePasswordRequest(current.Password,pass.Password,confirm.Password,ClientLanguage.Current));current.Clear();pass.Clear();confirm.Clear();Completed();});
        // While a password change is required, only the password section is shown; the email and
        // recovery code sections are left out.
        if(p.MustChangePassword)return;
        Text(p.EmailVerified?"Change email":"Bind email",true);
        // The recovery code field appears only when an email is already verified; for a first
        // binding, recovery stays null.
        var password=Secret("Current password",1024);var address=Field("New email");TextBox? recovery=p.EmailVerified?Field("Recovery code (only if current email is unavailable)",128):null;
        // An empty or missing recovery code is sent as null rather than an empty string.
        Button("Send verification code",async()=>{var result=await Post<EmailChangeStartRequest,EmailChangeStartResponse>("api/account/email/start",new EmailChangeStartRequest(password.Password,address.Text,string.IsNullOrEmpty(recovery?.Text)?null:recovery.Text,ClientLanguage.Current));password.Clear();EmailFinish(result);});
        // Stops before the recovery code section while the profile still requires an email for
        // recovery.
        if(p.RequiresEmailForRecovery){Text("Verify your email before generating recovery codes.");return;}
        Text("Recovery codes",true);Text(p.RemainingRecoveryCodes.ToString());Text("Generating new codes or revoking codes invalidates all previous recovery codes.");
        // One password box serves both the generate and revoke buttons below.
        var recoveryPassword=Secret("Current password",1024);
        // The boolean argument false asks for new codes, which are then shown once through
        // ShowCodes.
        Button("Generate new recovery codes",async()=>{var result=await Post<RecoveryCodesRequest,RecoveryCodesResponse>("api/account/recovery-codes",new RecoveryCodesRequest(recoveryPassword.Password,false,ClientLanguage.Current));recoveryPassword.Clear();ShowCodes(result.Codes);});
        // Same request with true; the response is not shown, and the profile is reloaded so the
        // remaining count updates.
        Button("Revoke all recovery codes",async()=>{await Post<RecoveryCodesRequest,RecoveryCodesResponse>("api/account/recovery-codes",new RecoveryCodesRequest(recoveryPassword.Password,true,ClientLanguage.Current));recoveryPassword.Clear();await Profile();});
    }
    /// <summary>
    /// The current-email code field is added only when the response names an old email; otherwise
    /// both the old challenge id and code go as null. Back reloads the profile from the server.
    /// </summary>
    private void EmailFinish(EmailChangeStartResponse change){Begin("Confirm email");Text("This code expires in 15 minutes. Do not share it with anyone.");var next=Field("New email verification code",6);var old=change.OldEmail==null?null:Field("Current email verification code",6);Button("Confirm email",async()=>{await Post<EmailChangeFinishRequest,SecurityActionResponse>("api/account/email/finish",new EmailChangeFinishRequest(change.NewEmail.ChallengeId,next.Text,change.OldEmail?.ChallengeId,old?.Text));Completed();});Button("Back",Profile);}
}
