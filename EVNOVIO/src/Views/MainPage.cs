/*
 * Builds the inline row where the user types and confirms a new folder name, and returns it as a
 * UI element for the caller to place. One FolderCreateAction holds the name box and is stored in
 * the Tag of both the text box and the confirm button. The key handler and the confirm-click
 * handler can therefore reach the same action object, whichever way the user confirms. The cancel
 * button carries no tag and relies on its handler alone.
 */
using EVNOVIO.Services;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
using ZXing;
using ZXing.Common;
using Windows.Storage.Search;
using System.Security.Cryptography;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage
    {
        private UIElement CreateNewFolderControl()
        {
            // The outer columns size to their content, and the star column gives the text box all
            // the remaining width between the icon and the buttons.
            Grid grid = new Grid { Margin = new Thickness(4, 0, 4, 2), Height = 34 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 14, Margin = new Thickness(4, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center });
            TextBox nameBox = new TextBox { PlaceholderText = "文件夹名称", MaxLength = 80, VerticalAlignment = VerticalAlignment.Center };
            // The action keeps a reference to nameBox, so a confirm click can read the typed name
            // without searching the visual tree.
            FolderCreateAction action = new FolderCreateAction { NameBox = nameBox };
            nameBox.Tag = action;
            nameBox.KeyDown += RenameFolderBox_KeyDown;
            // Focus is requested on Loaded because a control not yet in the visual tree cannot
            // take focus, so the caret lands in the box as soon as the row appears.
            nameBox.Loaded += (sender, args) => nameBox.Focus(FocusState.Programmatic);
            Grid.SetColumn(nameBox, 1);
            grid.Children.Add(nameBox);

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            // The 28-pixel square with zero padding, zero border and a transparent background
            // keeps the icon button flat and fits it inside the 34-pixel row.
            Button createButton = new Button { Content = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, Width = 28, Height = 28, Padding = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Tag = action };
            ToolTipService.SetToolTip(createButton, "创建文件夹");
            createButton.Click += FolderCreateConfirmButton_Click;
            actions.Children.Add(createButton);
            Button cancelButton = new Button { Content = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 13, Width = 28, Height = 28, Padding = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
            ToolTipService.SetToolTip(cancelButton, "取消新建文件夹");
            cancelButton.Click += CancelNewFolderButton_Click;
            actions.Children.Add(cancelButton);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            return grid;
        }
    }
}
