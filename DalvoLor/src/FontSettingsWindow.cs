/*
 * Builds a small fixed-width settings dialog in code with three white cards: preview text and
 * size, cloud backups, and a global hotkey switch with a key-capture box. User edits go out
 * through the changed callback, which gets the preview text, the last committed size, the switch
 * state and the committed hotkey. The owner pushes values back in through UpdatePreferences, whose
 * updating flag keeps those writes from being sent back out. Backup buttons call backupAction, and
 * the owner refreshes the list, status text and button states through UpdateBackups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalvoLor {
 /// <summary>
 /// A modal-style child window: it has an owner, opens centred on it, stays out of the taskbar,
 /// cannot be resized and takes its height from its content.
 /// </summary>
 internal sealed class FontSettingsWindow : Window {
  /// <summary>
  /// committedSize and committedHotkey hold the last accepted values, which is what Changed
  /// reports, and not the raw box text. updating silences Changed while UpdatePreferences writes to
  /// controls. backupBusy and backupsReady are kept so the ListBox selection handler can recompute
  /// button states between UpdateBackups calls.
  /// </summary>
  readonly TextBox preview, size; int committedSize; readonly ListBox backups; readonly Button createBackup, downloadBackup; readonly System.Windows.Controls.Primitives.ToggleButton globalHotkey; readonly TextBox hotkey; string committedHotkey = "Alt+T"; readonly TextBlock syncStatus; readonly Border syncStatusPanel; readonly Action<string,string,string,int> backupAction; bool updating; bool backupBusy, backupsReady;
  /// <summary>
  /// Keyed styles parsed into the window's Resources and looked up by key when each control is
  /// built. In the switch, the 20 px knob sits 4 px in from the left of a 60 px track; the checked
  /// animation moves it 32 px in 0.18 s, so its right edge lands at 4+32+20=56, leaving the same 4
  /// px gap on the right.
  /// </summary>
  const string ControlStyles = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style x:Key='RoundedInput' TargetType='{x:Type TextBox}'>
    <Setter Property='MinHeight' Value='38'/><Setter Property='Padding' Value='10,8'/><Setter Property='Background' Value='#FAFBFD'/>
    <Setter Property='BorderBrush' Value='#E1E7F0'/><Setter Property='Foreground' Value='#304157'/><Setter Property='CaretBrush' Value='#2386F4'/>
    <Setter Property='SelectionBrush' Value='#ACD2FF'/><Setter Property='VerticalContentAlignment' Value='Center'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type TextBox}'>
      <Border x:Name='Frame' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8'>
        <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#BECFE5'/></Trigger>
        <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='#579FF6'/><Setter TargetName='Frame' Property='Background' Value='White'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Frame' Property='Opacity' Value='.55'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='RoundedSelect' TargetType='{x:Type ComboBox}'>
    <Setter Property='Height' Value='34'/><Setter Property='Foreground' Value='#344A63'/><Setter Property='Background' Value='#F7F9FD'/>
    <Setter Property='ScrollViewer.HorizontalScrollBarVisibility' Value='Disabled'/><Setter Property='ScrollViewer.VerticalScrollBarVisibility' Value='Auto'/>
    <Setter Property='ItemContainerStyle'><Setter.Value><Style TargetType='{x:Type ComboBoxItem}'>
      <Setter Property='Padding' Value='10,7'/><Setter Property='Margin' Value='3,1'/><Setter Property='HorizontalContentAlignment' Value='Stretch'/>
      <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ComboBoxItem}'>
        <Border x:Name='Item' CornerRadius='6' Padding='{TemplateBinding Padding}' Background='Transparent'><ContentPresenter ContentStringFormat='{}{0} px'/></Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Item' Property='Background' Value='#EAF3FF'/><Setter Property='Foreground' Value='#1677E8'/></Trigger>
          <Trigger Property='IsSelected' Value='True'><Setter TargetName='Item' Property='Background' Value='#EFF5FD'/><Setter Property='Foreground' Value='#1677E8'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate></Setter.Value></Setter>
    </Style></Setter.Value></Setter>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ComboBox}'>
      <Grid>
        <ToggleButton x:Name='Toggle' Focusable='False' ClickMode='Press' IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
          <ToggleButton.Template><ControlTemplate TargetType='{x:Type ToggleButton}'>
            <Border x:Name='SelectFrame' CornerRadius='8' Background='#F7F9FD' BorderBrush='#E2E9F2' BorderThickness='1'>
              <Path Data='M 0 0 L 4 4 L 8 0' Stroke='#8091A7' StrokeThickness='1.5' StrokeStartLineCap='Round' StrokeEndLineCap='Round' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,12,2'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='SelectFrame' Property='BorderBrush' Value='#B8CFEA'/><Setter TargetName='SelectFrame' Property='Background' Value='#F0F6FE'/></Trigger>
              <Trigger Property='IsChecked' Value='True'><Setter TargetName='SelectFrame' Property='BorderBrush' Value='#579FF6'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate></ToggleButton.Template>
        </ToggleButton>
        <ContentPresenter Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' ContentStringFormat='{}{0} px' Margin='11,0,30,0' VerticalAlignment='Center' IsHitTestVisible='False'/>
        <Border x:Name='SelectFocus' CornerRadius='8' BorderBrush='#579FF6' BorderThickness='1' Visibility='Collapsed' IsHitTestVisible='False'/>
        <Popup x:Name='PART_Popup' Placement='Bottom' AllowsTransparency='True' Focusable='False' IsOpen='{TemplateBinding IsDropDownOpen}' PopupAnimation='Fade'>
          <Border MinWidth='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='230' Margin='0,4,0,4' Padding='2' Background='White' BorderBrush='#E1E8F2' BorderThickness='1' CornerRadius='9'>
            <ScrollViewer CanContentScroll='True'><ItemsPresenter/></ScrollViewer>
          </Border>
        </Popup>
      </Grid>
      <ControlTemplate.Triggers>
        <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='SelectFocus' Property='Visibility' Value='Visible'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.55'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='PhotoStyleSwitch' TargetType='{x:Type ToggleButton}'>
    <Setter Property='Width' Value='60'/><Setter Property='Height' Value='28'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ToggleButton}'>
      <Grid x:Name='SwitchRoot'>
        <Border CornerRadius='14' BorderBrush='#DEE7F1' BorderThickness='1'>
          <Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='0,1'><GradientStop Color='#FFFFFF' Offset='0'/><GradientStop Color='#EAF0F8' Offset='1'/></LinearGradientBrush></Border.Background>
          <Border.Effect><DropShadowEffect BlurRadius='7' ShadowDepth='2' Opacity='.09' Color='#58759E'/></Border.Effect>
        </Border>
        <Border x:Name='BlueTrack' Margin='2' CornerRadius='12' Opacity='0'>
          <Border.Background><LinearGradientBrush StartPoint='0,0' EndPoint='1,1'><GradientStop Color='#58B4FF' Offset='0'/><GradientStop Color='#237AF0' Offset='1'/></LinearGradientBrush></Border.Background>
        </Border>
        <Border Margin='3' CornerRadius='11' BorderThickness='1' BorderBrush='#65FFFFFF' IsHitTestVisible='False'/>
        <TextBlock x:Name='OnLabel' Text='ON' Foreground='White' FontSize='8' FontWeight='Bold' VerticalAlignment='Center' Margin='9,0,0,0' Opacity='0'/>
        <TextBlock x:Name='OffLabel' Text='OFF' Foreground='#9BAABD' FontSize='7' FontWeight='SemiBold' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,8,0'/>
        <Border Width='20' Height='20' HorizontalAlignment='Left' VerticalAlignment='Center' Margin='4,0,0,0' CornerRadius='10' Background='White' BorderBrush='#F8FCFF' BorderThickness='1'>
          <Border.RenderTransform><TranslateTransform x:Name='KnobMotion'/></Border.RenderTransform>
          <Border.Effect><DropShadowEffect BlurRadius='5' ShadowDepth='1' Opacity='.2' Color='#6F8DB4'/></Border.Effect>
          <Grid>
            <Path x:Name='Minus' Data='M 0 0 L 6 0' Stroke='#AFBCCB' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' HorizontalAlignment='Center' VerticalAlignment='Center'/>
            <Path x:Name='Check' Data='M 0 3 L 3 6 L 8 0' Stroke='#1D7CEB' StrokeThickness='1.6' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' HorizontalAlignment='Center' VerticalAlignment='Center' Opacity='0'/>
          </Grid>
        </Border>
        <Border x:Name='SwitchFocus' Margin='-3' CornerRadius='17' BorderBrush='#6BA9F9' BorderThickness='2' Opacity='0' IsHitTestVisible='False'/>
      </Grid>
      <ControlTemplate.Triggers>
        <Trigger Property='IsChecked' Value='True'>
          <Trigger.EnterActions><BeginStoryboard><Storyboard>
            <DoubleAnimation Storyboard.TargetName='KnobMotion' Storyboard.TargetProperty='X' To='32' Duration='0:0:0.18'><DoubleAnimation.EasingFunction><CubicEase EasingMode='EaseOut'/></DoubleAnimation.EasingFunction></DoubleAnimation>
            <DoubleAnimation Storyboard.TargetName='BlueTrack' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='OnLabel' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='OffLabel' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='Check' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='Minus' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.18'/>
          </Storyboard></BeginStoryboard></Trigger.EnterActions>
          <Trigger.ExitActions><BeginStoryboard><Storyboard>
            <DoubleAnimation Storyboard.TargetName='KnobMotion' Storyboard.TargetProperty='X' To='0' Duration='0:0:0.18'><DoubleAnimation.EasingFunction><CubicEase EasingMode='EaseOut'/></DoubleAnimation.EasingFunction></DoubleAnimation>
            <DoubleAnimation Storyboard.TargetName='BlueTrack' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='OnLabel' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='OffLabel' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='Check' Storyboard.TargetProperty='Opacity' To='0' Duration='0:0:0.18'/>
            <DoubleAnimation Storyboard.TargetName='Minus' Storyboard.TargetProperty='Opacity' To='1' Duration='0:0:0.18'/>
          </Storyboard></BeginStoryboard></Trigger.ExitActions>
        </Trigger>
        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='SwitchFocus' Property='Opacity' Value='1'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='SwitchRoot' Property='Opacity' Value='.45'/><Setter Property='Cursor' Value='Arrow'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style x:Key='ChoiceButton' TargetType='{x:Type Button}'>
    <Setter Property='Padding' Value='8,8'/><Setter Property='Foreground' Value='#287BDA'/><Setter Property='Background' Value='#F7FAFF'/>
    <Setter Property='BorderBrush' Value='#D6E6FA'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FontSize' Value='12'/>
    <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type Button}'>
      <Border x:Name='ButtonFrame' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='ButtonFrame' Property='Background' Value='#EAF3FF'/><Setter TargetName='ButtonFrame' Property='BorderBrush' Value='#A9CDF8'/></Trigger>
        <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='ButtonFrame' Property='BorderBrush' Value='#579FF6'/></Trigger>
        <Trigger Property='IsPressed' Value='True'><Setter TargetName='ButtonFrame' Property='Background' Value='#DDEDFE'/></Trigger>
        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='ButtonFrame' Property='Opacity' Value='.5'/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
</ResourceDictionary>";
  /// <summary>
  /// Resources must be assigned before any control is created, because each control reads its style
  /// by key and would fail to find it otherwise. The size box and the "px" label are docked right
  /// before the heading is added, so the heading fills the rest of that row, and the whole row is
  /// inserted at index 0 above the label and preview box. In the hotkey card LastChildFill is
  /// false; the switch is docked right first, so the capture box sits to its left. The capture
  /// handler marks every key as handled. When Alt is held, WPF reports Key.System, so the real key
  /// is read from SystemKey. Only A–Z, top-row digits D0–D9 (mapped to 0–9) and F1–F12 give a
  /// token. Keypad keys are ignored, and so is a key pressed without Ctrl or Alt. Modifiers are
  /// always written in the order Ctrl, Alt, Shift: Shift+Ctrl+D5 becomes "Ctrl+Shift+5". If
  /// FontHotkeyBinding.Parse throws InvalidDataException, the previous hotkey and its text stay as
  /// they were.
  /// </summary>
  internal FontSettingsWindow(Window owner,string text,int fontSize,bool cloudEnabled,Action<string,int,bool,bool,string>changed,Action<string,string,string,int>backupAction){Owner=owner;Title="字体助手设置";Width=404;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;FontFamily=new FontFamily("Microsoft YaHei UI, Segoe UI");FontSize=13;UseLayoutRounding=true;SnapsToDevicePixels=true;TextOptions.SetTextFormattingMode(this,TextFormattingMode.Display);Foreground=Brush("#253449");Background=Brush("#F4F6FA");Resources=(ResourceDictionary)System.Windows.Markup.XamlReader.Parse(ControlStyles);this.backupAction=backupAction;var root=new StackPanel{Margin=new Thickness(18)};Content=root;var main=new StackPanel();root.Children.Add(Card(main));var previewRow=new DockPanel{LastChildFill=true};main.Children.Add(new TextBlock{Text="预览文字",Foreground=Brush("#66758A"),Margin=new Thickness(0,14,0,7)});preview=new TextBox{Text=text,MaxLength=120,Style=(Style)Resources["RoundedInput"],ToolTip="留空时使用默认预览文字"};AutomationProperties.SetName(preview,"预览文字");main.Children.Add(preview);committedSize=fontSize;size=new TextBox{Text=fontSize.ToString(),MaxLength=3,Width=48,Height=28,MinHeight=28,Padding=new Thickness(3),FontSize=12,Style=(Style)Resources["RoundedInput"],ToolTip="输入 8–200，按回车或离开输入框生效"};var sizeWrap=new StackPanel{Orientation=Orientation.Horizontal};sizeWrap.Children.Add(size);sizeWrap.Children.Add(new TextBlock{Text="px",Foreground=Brush("#78869A"),Margin=new Thickness(7,0,0,0),VerticalAlignment=VerticalAlignment.Center});DockPanel.SetDock(sizeWrap,Dock.Right);AutomationProperties.SetName(size,"预览字号");previewRow.Children.Add(sizeWrap);previewRow.Children.Add(Heading("字体预览"));main.Children.Insert(0,previewRow);var cloudPanel=new StackPanel();var cloudCard=Card(cloudPanel);cloudCard.Margin=new Thickness(0,12,0,0);root.Children.Add(cloudCard);var cloudButtons=new Grid();cloudButtons.ColumnDefinitions.Add(new ColumnDefinition());cloudButtons.ColumnDefinitions.Add(new ColumnDefinition());createBackup=MakeButton("立即备份至云",()=>backupAction("create","","字体设置 "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),0));downloadBackup=MakeButton("下载备份",()=>Selected("download"));downloadBackup.Margin=new Thickness(8,0,0,0);Grid.SetColumn(downloadBackup,1);cloudButtons.Children.Add(createBackup);cloudButtons.Children.Add(downloadBackup);cloudPanel.Children.Add(cloudButtons);backups=new ListBox{Height=72,Margin=new Thickness(0,10,0,0),BorderBrush=Brush("#E1E7F0"),BorderThickness=new Thickness(1),ToolTip="选择云端备份后下载；仅新增分类与字体归属，保留本机已有内容"};AutomationProperties.SetName(backups,"选择云端备份");backups.SelectionChanged+=(_,__)=>UpdateButtons(backupBusy);cloudPanel.Children.Add(backups);syncStatus=new TextBlock{Text="",FontSize=12,Foreground=Brush("#587596"),TextWrapping=TextWrapping.Wrap,LineHeight=19};syncStatusPanel=new Border{Background=Brush("#F3F7FC"),CornerRadius=new CornerRadius(8),Padding=new Thickness(11,8,11,8),Margin=new Thickness(0,13,0,0),Child=syncStatus,Visibility=Visibility.Collapsed};cloudPanel.Children.Add(syncStatusPanel);var hotkeyPanel=new DockPanel{LastChildFill=false};var hotkeyCard=Card(hotkeyPanel);hotkeyCard.Margin=new Thickness(0,12,0,0);root.Children.Add(hotkeyCard);hotkeyPanel.Children.Add(Heading("快捷键"));globalHotkey=new System.Windows.Controls.Primitives.ToggleButton{IsChecked=false,IsThreeState=false,Style=(Style)Resources["PhotoStyleSwitch"]};AutomationProperties.SetName(globalHotkey,"启用唤出快捷键");DockPanel.SetDock(globalHotkey,Dock.Right);hotkeyPanel.Children.Add(globalHotkey);hotkey=new TextBox{Width=96,Height=30,MinHeight=30,Padding=new Thickness(3),FontSize=12,Margin=new Thickness(0,0,9,0),TextAlignment=TextAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center,Text=committedHotkey,IsReadOnly=true,Style=(Style)Resources["RoundedInput"],ToolTip="点击后按 Ctrl 或 Alt 与字母、数字或 F 功能键"};AutomationProperties.SetName(hotkey,"字体助手快捷键");DockPanel.SetDock(hotkey,Dock.Right);hotkeyPanel.Children.Add(hotkey);hotkey.PreviewKeyDown+=(_,e)=>{e.Handled=true;var key=e.Key==Key.System?e.SystemKey:e.Key;string token=key>=Key.A&&key<=Key.Z?key.ToString():key>=Key.D0&&key<=Key.D9?((int)key-(int)Key.D0).ToString():key>=Key.F1&&key<=Key.F12?key.ToString():"";var m=Keyboard.Modifiers;if(token.Length==0||(m&(ModifierKeys.Alt|ModifierKeys.Control))==0)return;string next=((m&ModifierKeys.Control)!=0?"Ctrl+":"")+((m&ModifierKeys.Alt)!=0?"Alt+":"")+((m&ModifierKeys.Shift)!=0?"Shift+":"")+token;try{FontHotkeyBinding.Parse(next);committedHotkey=next;hotkey.Text=next;Changed();}catch(System.IO.InvalidDataException){}};void Changed(){if(!updating){changed(preview.Text,committedSize,false,globalHotkey.IsChecked.GetValueOrDefault(),committedHotkey);}}
  // Every edit to the preview text is reported at once; while updating is set, writes from
  // UpdatePreferences are not reported.
  preview.TextChanged+=(_,__)=>Changed();
  // Accepts only whole numbers from 8 to 200 that differ from the current value; anything else,
  // such as "250", "abc" or an empty box, is replaced by the committed value. For example, with 24
  // committed, typing 300 restores "24" without calling Changed, and typing 36 commits 36 and
  // reports it. While updating is set it returns early and leaves the text untouched.
  void commitSize(){if(updating)return;if(int.TryParse(size.Text,out int next)&&next>=8&&next<=200&&next!=committedSize){committedSize=next;Changed();}size.Text=committedSize.ToString();}
  // Leaving the box commits the typed size, so a value is never left half-entered once focus moves
  // elsewhere.
  size.LostKeyboardFocus+=(_,__)=>commitSize();
  // Enter commits without moving focus. Marking the key handled keeps it from bubbling to the
  // window.
  size.KeyDown+=(_,e)=>{if(e.Key==Key.Return){commitSize();e.Handled=true;}};
  // Both transitions are reported. Because the switch is two-state, these two events cover every
  // change, including the one UpdatePreferences makes, which updating suppresses.
  globalHotkey.Checked+=(_,__)=>Changed();globalHotkey.Unchecked+=(_,__)=>Changed();
  // Sets the initial button states: with backupsReady still false, both backup buttons start
  // disabled until UpdateBackups reports the backups as ready.
  UpdateButtons(false);}
  /// <summary>
  /// Parses a "#RRGGBB" string through ColorConverter and returns a new brush on each call.
  /// </summary>
  static System.Windows.Media.SolidColorBrush Brush(string value)=>new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
  /// <summary>
  /// Card title text, vertically centred so it lines up with the controls docked beside it.
  /// </summary>
  static TextBlock Heading(string text)=>new TextBlock{Text=text,FontSize=15,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
  /// <summary>
  /// Wraps content in a white rounded panel with 16 px padding; callers set Margin afterwards to
  /// space the cards apart.
  /// </summary>
  static Border Card(UIElement content)=>new Border{Background=System.Windows.Media.Brushes.White,BorderBrush=Brush("#E9EDF4"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(13),Padding=new Thickness(16),Child=content};
  /// <summary>
  /// Reads the ChoiceButton style from Resources, so it can only be called after the constructor
  /// has assigned the resource dictionary.
  /// </summary>
  Button MakeButton(string label,Action click){var b=new Button{Content=label,Style=(Style)Resources["ChoiceButton"]};b.Click+=(_,__)=>click();return b;}
  /// <summary>
  /// Holding updating during the writes stops the preview TextChanged and the switch Checked and
  /// Unchecked handlers from sending these values back through the changed callback. The finally
  /// block makes sure the flag is cleared even if a write throws. The size box and hotkey box are
  /// not overwritten while they have keyboard focus, so the user's typing is not replaced. The
  /// committed size still takes the new value, while the committed hotkey keeps the old one. An
  /// empty shortcut falls back to "Alt+T".
  /// </summary>
  internal void UpdatePreferences(string text,int fontSize,bool enabled,bool hotkeyEnabled,string shortcut){updating=true;try{preview.Text=text;committedSize=fontSize;if(!size.IsKeyboardFocusWithin){size.Text=fontSize.ToString();}globalHotkey.IsChecked=hotkeyEnabled;if(!hotkey.IsKeyboardFocusWithin){committedHotkey=shortcut.Length==0?"Alt+T":shortcut;hotkey.Text=committedHotkey;}}finally{updating=false;}}
  internal void UpdateSyncState(string message,bool busy,bool conflict){}
  /// <summary>
  /// Forwards the chosen action with the selected row's id and revision and an empty name. It does
  /// nothing when no item is selected or the item has no BackupRow tag.
  /// </summary>
  void Selected(string action){var item=backups.SelectedItem as ListBoxItem;if(item?.Tag is BackupRow row)backupAction(action,row.Id,"",row.Revision);}
  /// <summary>
  /// Creating a backup needs the list to be ready and not busy. Downloading also needs a selected
  /// row that carries a BackupRow.
  /// </summary>
  void UpdateButtons(bool busy){var item=(backups.SelectedItem as ListBoxItem)?.Tag as BackupRow;createBackup.IsEnabled=!busy&&backupsReady;downloadBackup.IsEnabled=!busy&&backupsReady&&item!=null;}
  /// <summary>
  /// When rows is null, the current list is kept and only the status text and the enabled states
  /// change. Otherwise the list is rebuilt, skipping any row that is not a
  /// Dictionary&lt;string,object&gt; holding a string id, a string name and a revision that reads
  /// as an integer. A revision of 3 or "3" is accepted, and so is a 64-bit 3, but 3.5 is skipped.
  /// The previous selection is restored by id; with duplicate ids the last match wins. If nothing
  /// matched, the first item is selected. An empty message hides the status panel, and the list
  /// itself is disabled while busy.
  /// </summary>
  internal void UpdateBackups(IEnumerable rows,string message,bool busy,bool ready){backupBusy=busy;backupsReady=ready;if(rows!=null){var selected=(backups.SelectedItem as ListBoxItem)?.Tag as BackupRow;backups.Items.Clear();foreach(var raw in rows){if(!(raw is Dictionary<string,object> row)||!row.TryGetValue("id",out object idRaw)||!(idRaw is string id)||!row.TryGetValue("name",out object nameRaw)||!(nameRaw is string name)||!row.TryGetValue("revision",out object revisionRaw)||!int.TryParse(Convert.ToString(revisionRaw),out int revision))continue;var item=new BackupRow{Id=id,Name=name,Revision=revision};var li=new ListBoxItem{Content=name,Tag=item,Padding=new Thickness(5,3,5,3)};backups.Items.Add(li);if(selected?.Id==id)backups.SelectedItem=li;}}if(backups.SelectedItem==null&&backups.Items.Count>0)backups.SelectedIndex=0;syncStatus.Text=message;syncStatusPanel.Visibility=message.Length==0?Visibility.Collapsed:Visibility.Visible;backups.IsEnabled=!busy;UpdateButtons(busy);}
  /// <summary>
  /// Parsed backup entry stored in each ListBoxItem's Tag, which is how Selected and UpdateButtons
  /// recover the id and revision.
  /// </summary>
  sealed class BackupRow{public string Id="",Name="";public int Revision;}
 }
}
