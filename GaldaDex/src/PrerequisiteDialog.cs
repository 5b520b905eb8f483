/*
 * Builds a modal dialog entirely in code that reports whether the x64 and x86 Visual C++ runtimes
 * and DirectX are ready, using a GamePrerequisites.State passed in by the caller. Every string
 * comes in Russian or English. The constructor fills a scrolling content panel with status rows,
 * one driver-site button per detected graphics adapter, and a footer with the main action button
 * pinned to the bottom. The caller shows the dialog and then reads InstallRequested to decide
 * whether to run installation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using GaldaDex.Services;

namespace GaldaDex;

public sealed class PrerequisiteDialog:Window
{
 /// <summary>
 /// Becomes true only through the main button, which also sets DialogResult; closing the window any
 /// other way leaves it false.
 /// </summary>
 public bool InstallRequested{get;private set;}
 public PrerequisiteDialog(GamePrerequisites.State state,bool russian,bool diagnostic=false)
 {
  // Picks the Russian or English string for every label built below.
  string T(string ru,string en)=>russian?ru:en;
  // When no colour is given, the text uses the window Foreground. That is the light brush, because
  // all calls come after it is assigned. Line height is 1.5 times the font size, so 13 gives 19.5.
  TextBlock Text(string text,double size=13,Brush? color=null)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Foreground=color??Foreground,LineHeight=size*1.5};
  // The height follows the content up to MaxHeight, and after that the ScrollViewer scrolls. A
  // 1040 work area gives 1000, while a 300 work area is held at 400.
  Title=T("Подготовка к игре","Ready to play");Width=590;SizeToContent=SizeToContent.Height;MaxHeight=Math.Max(400,SystemParameters.WorkArea.Height-40);
  WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;
  Background=new SolidColorBrush(Color.FromRgb(12,23,28));Foreground=new SolidColorBrush(Color.FromRgb(235,239,236));
  FontFamily=new FontFamily("Segoe UI");FontSize=13;
  var gold=new SolidColorBrush(Color.FromRgb(230,197,136));var muted=new SolidColorBrush(Color.FromRgb(167,185,188));
  var panel=new StackPanel{Margin=new Thickness(28,22,28,26)};
  var brand=Text(T("LAST CHAOS LANSAVO  /  КОМПОНЕНТЫ","LAST CHAOS LANSAVO  /  COMPONENTS"),10,gold);brand.FontWeight=FontWeights.SemiBold;panel.Children.Add(brand);
  // Diagnostic mode wins over the healthy check when choosing the heading.
  var title=Text(diagnostic?T("Проверка восстановления","Repair test"):state.Healthy?T("Всё готово к игре","Ready to play"):T("Подготовка к игре","Getting ready to play"),27);title.FontWeight=FontWeights.SemiBold;title.Margin=new Thickness(0,8,0,12);panel.Children.Add(title);
  if(diagnostic){var test=Text(T("Тестовый режим: показана ситуация отсутствующих компонентов. Установленные библиотеки Windows не удалялись.","Test mode: simulating missing components. Windows libraries have not been uninstalled."),12,muted);test.Margin=new Thickness(0,0,0,14);panel.Children.Add(test);}
  // The warning banner appears only when the state is not healthy.
  if(!state.Healthy)
  {
   var risk=new Border{Background=new SolidColorBrush(Color.FromRgb(49,40,24)),BorderBrush=gold,BorderThickness=new Thickness(3,0,0,0),CornerRadius=new CornerRadius(4),Padding=new Thickness(15,12,15,12),Margin=new Thickness(0,0,0,18)};
   risk.Child=Text(russian?"Без необходимых компонентов Microsoft Visual C++ и DirectX игра может не запускаться, завершаться с ошибками или работать со сбоями.":"Without the required Microsoft Visual C++ and DirectX components, the game may fail to start, crash or malfunction.",13,new SolidColorBrush(Color.FromRgb(248,222,168)));panel.Children.Add(risk);
  }
  var rows=new StackPanel();
  void Row(string name,string detail,bool ready)
  {
   var grid=new Grid{Margin=new Thickness(15,12,15,12)};grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   var left=new StackPanel();var heading=Text(name,14);heading.FontWeight=FontWeights.SemiBold;left.Children.Add(heading);left.Children.Add(Text(detail,11,muted));grid.Children.Add(left);
   var badge=new Border{Padding=new Thickness(10,4,10,4),CornerRadius=new CornerRadius(4),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,0,0),Background=new SolidColorBrush(ready?Color.FromRgb(26,62,52):Color.FromRgb(65,47,26)),Child=Text(ready?T("ГОТОВО","READY"):T("ТРЕБУЕТСЯ","REQUIRED"),10,ready?new SolidColorBrush(Color.FromRgb(138,218,182)):gold)};
   Grid.SetColumn(badge,1);grid.Children.Add(badge);rows.Children.Add(grid);
  }
  // A runtime counts as ready unless Problems holds its problem text.
  bool Has(string problem)=>Array.IndexOf(state.Problems,problem)<0;
  // The detail shows the detected version when X64 is not null. The badge still comes from
  // Problems, so a known version can sit next to REQUIRED.
  Row("Microsoft Visual C++  ·  x64",state.X64?.ToString()??T("Не установлен или повреждён","Missing or damaged"),Has(GamePrerequisites.X64Problem));
  Row("Microsoft Visual C++  ·  x86",state.X86?.ToString()??T("Не установлен или повреждён","Missing or damaged"),Has(GamePrerequisites.X86Problem));
  // DirectX readiness comes straight from the state flag, and its detail text never changes.
  Row("DirectX",T("Библиотеки для игрового клиента","Libraries required by the game client"),state.DirectX);
  panel.Children.Add(new Border{Child=rows,Background=new SolidColorBrush(Color.FromRgb(20,37,44)),BorderBrush=new SolidColorBrush(Color.FromRgb(46,70,76)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(9),Margin=new Thickness(0,0,0,14)});
  var info=Text(T("Установка из папки Addons вашего клиента. Если установщика нет, он будет загружен с сайта Microsoft. Windows может запросить разрешение администратора.","Installers are reused from your client's Addons folder. Missing installers are downloaded from Microsoft. Windows may request administrator permission."),12,muted);info.Margin=new Thickness(0,0,0,17);panel.Children.Add(info);
  // One style is parsed here and shared by all buttons. The template's Border is named Frame so
  // the triggers can fade it on hover and give it a white border under keyboard focus.
  var style=(Style)XamlReader.Parse(@"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" TargetType=""Button""><Setter Property=""Cursor"" Value=""Hand""/><Setter Property=""Foreground"" Value=""#FFE6EBE7""/><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""Button""><Border x:Name=""Frame"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""6"" Padding=""{TemplateBinding Padding}""><ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border><ControlTemplate.Triggers><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Frame"" Property=""Opacity"" Value=""0.85""/></Trigger><Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Frame"" Property=""BorderBrush"" Value=""White""/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
  // Adds one button per adapter and none if detection returns nothing. Each lambda captures its
  // own loop variable, so each button opens its own adapter's Url.
  foreach(var adapter in GraphicsDriverInfo.Detect())
  {
   var driver=new Button{Content=Text(T("Видеодрайвер  →  ","Graphics driver  →  ")+adapter.Name,12,muted),Style=style,Padding=new Thickness(12,9,12,9),Background=Brushes.Transparent,BorderBrush=new SolidColorBrush(Color.FromRgb(43,65,72)),Margin=new Thickness(0,0,0,16)};driver.ToolTip=T("Официальный сайт производителя видеокарты","Your GPU manufacturer's official website");driver.Click+=(_,_)=>GameService.OpenUrl(adapter.Url);panel.Children.Add(driver);
  }
  // IsDefault lets the Enter key trigger this button. Its label switches to repair when everything
  // is already healthy.
  var button=new Button{Content=state.Healthy?T("Восстановить компоненты","Repair components"):T("Установить и проверить","Install and verify"),Style=style,FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(35,29,20)),Background=new LinearGradientBrush(Color.FromRgb(241,215,158),Color.FromRgb(181,139,72),90),BorderBrush=gold,Padding=new Thickness(18,13,18,13),IsDefault=true};
  // Setting DialogResult closes the window; WPF allows this only when the dialog was opened with
  // ShowDialog.
  button.Click+=(_,_)=>{InstallRequested=true;DialogResult=true;};
  var close=Text(T("Для запуска игры необходимые компоненты должны быть исправны.","Required components must be working before the game can start."),11,muted);close.TextAlignment=TextAlignment.Center;close.Margin=new Thickness(0,12,0,0);
  var footer=new StackPanel{Margin=new Thickness(28,0,28,22)};footer.Children.Add(button);footer.Children.Add(close);
  var dock=new DockPanel{Background=Background,LastChildFill=true};
  // The footer is added first and docked to the bottom, so it stays visible while the content
  // above it scrolls.
  DockPanel.SetDock(footer,Dock.Bottom);dock.Children.Add(footer);
  // This replaces the 26-pixel bottom margin set at creation, because the footer now supplies the
  // bottom spacing.
  panel.Margin=new Thickness(28,22,28,10);
  // Turning off horizontal scrolling bounds the width, so the wrapped TextBlocks wrap instead of
  // stretching.
  dock.Children.Add(new ScrollViewer{Content=panel,Background=Background,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
  Content=dock;
 }
}
