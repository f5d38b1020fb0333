/*
 * Collects a device ID and a six-digit code in a modal dialog and exposes them as an authenticator
 * challenge once both pass validation. The last accepted device ID is kept in a static field, so
 * later dialogs in the same process start with it filled in. Only the code needs typing each time,
 * and focus goes to the code box on load.
 */
using System.Windows; using System.Windows.Controls; using SoldaFen.Client.Services;
namespace SoldaFen.Client;

public sealed class AuthenticatorCodeWindow : Window
{
    private static Guid _lastDeviceId;
    private readonly TextBox _device = new();
    private readonly PasswordBox _code = new();
    public SoldaFenApiClient.AuthenticatorChallenge? Challenge { get; private set; }

    public AuthenticatorCodeWindow(Window owner)
    {
        Owner = owner; Title = "SoldaFen 动态码确认"; Width = 390; Height = 255;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Brush.Background.Root");
        SetResourceReference(ForegroundProperty, "Brush.Text.Primary");
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "设备 ID" });
        // An empty Guid means no ID has been accepted yet, so the box starts blank rather than
        // showing all zeros.
        _device.Text = _lastDeviceId == Guid.Empty ? "" : _lastDeviceId.ToString(); panel.Children.Add(_device);
        panel.Children.Add(new TextBlock { Text = "当前 6 位动态码", Margin = new Thickness(0, 12, 0, 0) }); _code.MaxLength = 6; panel.Children.Add(_code);
        panel.Children.Add(new TextBlock { Text = "每次写入都需要新码；同一时间片的码只能使用一次。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        var ok = new Button { Content = "确认本次操作", Height = 32 }; ok.Click += (_, _) => {
            // The check requires a parseable Guid and exactly six characters, each from '0' to
            // '9', so "12a456" or a five-digit entry shows an error and leaves the dialog open.
            if (!Guid.TryParse(_device.Text, out var id) || _code.Password.Length != 6 || _code.Password.Any(s => s is < '0' or > '9')) { new DialogService().Error("请输入有效设备 ID 和 6 位动态码。"); return; }
            _lastDeviceId = id;
            // Challenge is set before DialogResult, so a caller reading it after a true result
            // always finds it filled in.
            Challenge = new SoldaFenApiClient.AuthenticatorChallenge(id, _code.Password); DialogResult = true;
        };
        panel.Children.Add(ok); Content = panel;
        Loaded += (_, _) => _code.Focus();
    }
}
