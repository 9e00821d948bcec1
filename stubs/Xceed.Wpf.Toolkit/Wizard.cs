// Stand-in for Xceed's Extended WPF Toolkit Wizard: shows its WizardPages one at a time, with Back,
// Next, Finish, Cancel and Help buttons, and raises the events SbxWizard's MainWindow handles.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.Core;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Xceed.Wpf.Toolkit.Core
{
    public delegate void CancelRoutedEventHandler(object sender, CancelRoutedEventArgs e);

    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public CancelRoutedEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }

        public bool Cancel { get; set; }
    }
}

namespace Xceed.Wpf.Toolkit
{
    public class WizardPage : ContentControl
    {
        public static readonly RoutedEvent EnterEvent = EventManager.RegisterRoutedEvent("Enter", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));
        public static readonly RoutedEvent LeaveEvent = EventManager.RegisterRoutedEvent("Leave", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WizardPage));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(WizardPage));
        public static readonly DependencyProperty CanSelectNextPageProperty = DependencyProperty.Register("CanSelectNextPage", typeof(bool?), typeof(WizardPage), new PropertyMetadata(null, Wizard.OnStateChanged));

        public event RoutedEventHandler Enter { add { AddHandler(EnterEvent, value); } remove { RemoveHandler(EnterEvent, value); } }
        public event RoutedEventHandler Leave { add { AddHandler(LeaveEvent, value); } remove { RemoveHandler(LeaveEvent, value); } }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>Null leaves the choice to the wizard's CanSelectNextPage.</summary>
        public bool? CanSelectNextPage
        {
            get { return (bool?)GetValue(CanSelectNextPageProperty); }
            set { SetValue(CanSelectNextPageProperty, value); }
        }
    }

    [TemplatePart(Name = "PART_Back", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Next", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Finish", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Cancel", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Help", Type = typeof(Button))]
    public class Wizard : ItemsControl
    {
        public static readonly RoutedEvent NextEvent = EventManager.RegisterRoutedEvent("Next", RoutingStrategy.Bubble, typeof(CancelRoutedEventHandler), typeof(Wizard));
        public static readonly RoutedEvent PreviousEvent = EventManager.RegisterRoutedEvent("Previous", RoutingStrategy.Bubble, typeof(CancelRoutedEventHandler), typeof(Wizard));
        public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent("Cancel", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));
        public static readonly RoutedEvent HelpEvent = EventManager.RegisterRoutedEvent("Help", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Wizard));
        public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register("CurrentPage", typeof(WizardPage), typeof(Wizard), new PropertyMetadata(null, OnCurrentPageChanged));
        public static readonly DependencyProperty CanSelectNextPageProperty = DependencyProperty.Register("CanSelectNextPage", typeof(bool), typeof(Wizard), new PropertyMetadata(true, OnStateChanged));
        public static readonly DependencyProperty CanSelectPreviousPageProperty = DependencyProperty.Register("CanSelectPreviousPage", typeof(bool), typeof(Wizard), new PropertyMetadata(true, OnStateChanged));
        public static readonly DependencyProperty CanCancelProperty = DependencyProperty.Register("CanCancel", typeof(bool), typeof(Wizard), new PropertyMetadata(true, OnStateChanged));
        public static readonly DependencyProperty CanFinishProperty = DependencyProperty.Register("CanFinish", typeof(bool), typeof(Wizard), new PropertyMetadata(false, OnStateChanged));
        public static readonly DependencyProperty CancelButtonContentProperty = DependencyProperty.Register("CancelButtonContent", typeof(object), typeof(Wizard), new PropertyMetadata("Cancel"));

        private Button back, next, finish, cancel;

        static Wizard()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Wizard), new FrameworkPropertyMetadata(typeof(Wizard)));
        }

        public Wizard()
        {
            Loaded += (s, e) =>
            {
                if (CurrentPage == null && Items.Count > 0)
                    CurrentPage = (WizardPage)Items[0];
            };
        }

        public event CancelRoutedEventHandler Next { add { AddHandler(NextEvent, value); } remove { RemoveHandler(NextEvent, value); } }
        public event CancelRoutedEventHandler Previous { add { AddHandler(PreviousEvent, value); } remove { RemoveHandler(PreviousEvent, value); } }
        public event RoutedEventHandler Cancel { add { AddHandler(CancelEvent, value); } remove { RemoveHandler(CancelEvent, value); } }
        public event RoutedEventHandler Help { add { AddHandler(HelpEvent, value); } remove { RemoveHandler(HelpEvent, value); } }

        public WizardPage CurrentPage
        {
            get { return (WizardPage)GetValue(CurrentPageProperty); }
            set { SetValue(CurrentPageProperty, value); }
        }

        public bool CanSelectNextPage
        {
            get { return (bool)GetValue(CanSelectNextPageProperty); }
            set { SetValue(CanSelectNextPageProperty, value); }
        }

        public bool CanSelectPreviousPage
        {
            get { return (bool)GetValue(CanSelectPreviousPageProperty); }
            set { SetValue(CanSelectPreviousPageProperty, value); }
        }

        public bool CanCancel
        {
            get { return (bool)GetValue(CanCancelProperty); }
            set { SetValue(CanCancelProperty, value); }
        }

        public bool CanFinish
        {
            get { return (bool)GetValue(CanFinishProperty); }
            set { SetValue(CanFinishProperty, value); }
        }

        public object CancelButtonContent
        {
            get { return GetValue(CancelButtonContentProperty); }
            set { SetValue(CancelButtonContentProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            back = (Button)GetTemplateChild("PART_Back");
            next = (Button)GetTemplateChild("PART_Next");
            finish = (Button)GetTemplateChild("PART_Finish");
            cancel = (Button)GetTemplateChild("PART_Cancel");
            back.Click += (s, e) => Move(PreviousEvent, -1);
            next.Click += (s, e) => Move(NextEvent, 1);
            finish.Click += (s, e) => Window.GetWindow(this).Close();
            cancel.Click += (s, e) => RaiseEvent(new RoutedEventArgs(CancelEvent));
            ((Button)GetTemplateChild("PART_Help")).Click += (s, e) => RaiseEvent(new RoutedEventArgs(HelpEvent));
            UpdateButtons();
        }

        private void Move(RoutedEvent routedEvent, int step)
        {
            CancelRoutedEventArgs args = new CancelRoutedEventArgs(routedEvent);
            RaiseEvent(args);
            int index = Items.IndexOf(CurrentPage) + step;
            if (!args.Cancel && index >= 0 && index < Items.Count)
                CurrentPage = (WizardPage)Items[index];
        }

        private static void OnCurrentPageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Wizard wizard = (Wizard)d;
            WizardPage oldPage = e.OldValue as WizardPage, newPage = e.NewValue as WizardPage;
            if (oldPage != null)
            {
                oldPage.Visibility = Visibility.Collapsed;
                oldPage.RaiseEvent(new RoutedEventArgs(WizardPage.LeaveEvent));
            }
            foreach (object item in wizard.Items)
                ((UIElement)item).Visibility = item == newPage ? Visibility.Visible : Visibility.Collapsed;
            if (newPage != null)
                newPage.RaiseEvent(new RoutedEventArgs(WizardPage.EnterEvent));
            wizard.UpdateButtons();
        }

        internal static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Wizard wizard = d as Wizard ?? ItemsControl.ItemsControlFromItemContainer(d) as Wizard;
            if (wizard != null)
                wizard.UpdateButtons();
        }

        private void UpdateButtons()
        {
            if (next == null || CurrentPage == null)
                return;
            int index = Items.IndexOf(CurrentPage);
            back.IsEnabled = CanSelectPreviousPage && index > 0;
            next.IsEnabled = (CurrentPage.CanSelectNextPage ?? CanSelectNextPage) && index < Items.Count - 1;
            finish.IsEnabled = CanFinish;
            cancel.IsEnabled = CanCancel;
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is WizardPage;
        }
    }
}
