using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace SoldaFen.Client.Services;
/// <summary>
/// Borderless uninstall dialog. Each choice calls ClientInstallation.UninstallAsync with a flag
/// saying whether downloaded apps and personal data go too. Cancel only closes the window.
/// </summary>
internal sealed class UninstallWindow:Window{
 static readonly Color Ink=Color.FromRgb(18,18,18),Ivory=Color.FromRgb(232,226,214),IvoryHover=Color.FromRgb(244,240,232),Stone=Color.FromRgb(44,44,44),StoneHover=Color.FromRgb(58,58,58),Paper=Color.FromRgb(245,245,245),Mute=Color.FromRgb(168,168,168);
 readonly TextBlock _status;bool _busy;
 /// <summary>
 /// WindowStyle.None removes the system title bar, so the window has no caption to drag or close.
 /// Width stays fixed at 560 and the height follows the content.
 /// </summary>
 public UninstallWindow(){Title="SoldaFen";Width=560;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterScreen;ResizeMode=ResizeMode.NoResize;WindowStyle=WindowStyle.None;Background=new SolidColorBrush(Ink);Foreground=new SolidColorBrush(Paper);FontFamily=new FontFamily("Segoe UI");
 var icon=new Image{Width=84,Height=84,HorizontalAlignment=HorizontalAlignment.Left,Source=ClientInstallation.UninstallIconSource()};var title=new TextBlock{Text=ClientLanguage.Text("Uninstall SoldaFen"),FontSize=28,Foreground=new SolidColorBrush(Paper),Margin=new Thickness(0,18,0,0)};var text=new TextBlock{Text=ClientLanguage.Text("Choose what to remove. Downloaded apps can stay in place."),Margin=new Thickness(0,10,0,18),Foreground=new SolidColorBrush(Mute),TextWrapping=TextWrapping.Wrap,FontSize=14};
 // "Remove everything" passes true and "Remove program only" passes false. Cancel gets an empty
 // note, which makes WideButton draw a shorter, title-only button.
 var all=WideButton(ClientLanguage.Text("Remove everything"),ClientLanguage.Text("Delete the program, downloaded apps, and personal data."),Ivory,Ink,IvoryHover);all.Click+=async(_,_)=>await RunAsync(true);var program=WideButton(ClientLanguage.Text("Remove program only"),ClientLanguage.Text("Delete SoldaFen and keep downloaded apps and personal data."),Stone,Paper,StoneHover);program.Margin=new Thickness(0,10,0,0);program.Click+=async(_,_)=>await RunAsync(false);var cancel=WideButton(ClientLanguage.Text("Cancel"),"",Stone,Paper,StoneHover);cancel.Margin=new Thickness(0,10,0,0);cancel.Click+=(_,_)=>Close();
 // DragMove throws unless the left button is down, so the handler checks ButtonState first. This
 // handler is the only way to move the borderless window.
 _status=new TextBlock{Margin=new Thickness(0,14,0,0),Foreground=new SolidColorBrush(Mute),TextWrapping=TextWrapping.Wrap,FontSize=13};var root=new StackPanel{Margin=new Thickness(36,28,36,28)};root.Children.Add(icon);root.Children.Add(title);root.Children.Add(text);root.Children.Add(all);root.Children.Add(program);root.Children.Add(cancel);root.Children.Add(_status);Content=root;MouseLeftButtonDown+=(_,args)=>{if(args.ButtonState==MouseButtonState.Pressed)DragMove();};
 }
 /// <summary>
 /// _busy drops repeat clicks while an uninstall is running. It is reset only on failure, so the
 /// user can pick again after an error. On success the window closes and the flag stays set.
 /// </summary>
 async Task RunAsync(bool removeEverything){if(_busy) return;_busy=true;_status.Text=ClientLanguage.Text("Uninstalling…");try{await ClientInstallation.UninstallAsync(removeEverything);Close();}catch(Exception ex){_busy=false;_status.Text=ClientLanguage.Text(ex.Message);}}
 /// <summary>
 /// An empty note means title only and a minimum height of 44. Otherwise the note goes under the
 /// title at 72% opacity and the minimum height is 64.
 /// </summary>
 static Button WideButton(string title,string note,Color background,Color foreground,Color hover){var content=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};content.Children.Add(new TextBlock{Text=title,Foreground=SetupWindowBrush(foreground),FontSize=16,HorizontalAlignment=HorizontalAlignment.Center});if(note.Length>0)content.Children.Add(new TextBlock{Text=note,Foreground=SetupWindowBrush(foreground),Opacity=.72,FontSize=12,Margin=new Thickness(0,3,0,0),TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center});var button=SetupWindow.MakeButton("",background,foreground,hover);button.Content=content;button.HorizontalAlignment=HorizontalAlignment.Stretch;button.MinHeight=note.Length>0?64:44;return button;}
 /// <summary>
 /// A frozen brush cannot be changed afterwards and can be shared across threads.
 /// </summary>
 static SolidColorBrush SetupWindowBrush(Color color){var brush=new SolidColorBrush(color);brush.Freeze();return brush;}
}
