/*
 * Builds the whole contacts page in code: a list pane on the left, a detail card on the right, and
 * two reminder overlays that cover both. Every control takes its data through bindings by path
 * name against the view's data context, so the view keeps no state of its own and has no event
 * handlers. Populate builds the tree between BeginInit and EndInit, then attaches and completes a
 * name scope. The list and statement rows come from ContactRowView and StatementRowView, which the
 * item templates call once for each item shown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Bramemex.Core.Api;
using Bramemex.Desktop.Controls;
using Bramemex.Desktop.ViewModels;
namespace Bramemex.Desktop.Views;

public partial class ContactsView : UserControl
{
    /// <summary>
    /// Each binding here is a path string, so a misspelt or renamed property still compiles but
    /// leaves its control unbound at runtime.
    /// </summary>
    private static void Populate(ContactsView rootView)
    {
        // Looks in the view's own lookup first and falls back to Application.Current, giving null
        // when neither finds the key or there is no current application. The value is read once at
        // build time, unlike the DynamicResourceExtension brushes below, which follow later
        // resource changes.
        object? StaticResource(string key) =>
            rootView.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        // The scope is only attached to the view after EndInit and completed straight after.
        var nameScope = new NameScope();
        // Paired with EndInit at the end, so the view is treated as initializing until the whole
        // tree below is built.
        rootView.BeginInit();

        // The Auto column holds the detail card, which has a fixed 440 width. While the card is
        // hidden it takes no space, so the Auto column shrinks to zero and the list gets the full
        // width.
        var rootGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(24, 20, 20, 20),
        };
        rootView.Content = rootGrid;

        // Docked children stack in the order they are added. The last child, the list card, is
        // undocked and fills whatever height the header, filter, search and notice rows leave.
        var listPane = new DockPanel();
        Grid.SetColumn(listPane, 0);
        rootGrid.Children.Add(listPane);

        // Page header with the add button.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(header, Dock.Top);
        listPane.Children.Add(header);

        var addIcon = new Icon { Width = 16, Height = 16 };
        addIcon.SetValue(Icon.DataProperty, StaticResource("IconPlus"));
        var addButton = new Button
        {
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { addIcon, new TextBlock { Text = "Add" } },
            },
        };
        // The button is docked before the title stack is added, so the title stack, as the last
        // child, takes the remaining width to its left.
        DockPanel.SetDock(addButton, Dock.Right);
        // Bindings carry no explicit source, so they resolve against whatever data context the
        // view inherits.
        addButton.Bind(Button.CommandProperty, new Binding("NewCommand"));
        // Adding contacts is only offered when the view model reports CanCreate.
        addButton.Bind(Visual.IsVisibleProperty, new Binding("CanCreate"));
        header.Children.Add(addButton);

        // This title block is the header's last child and fills the width left beside the add
        // button.
        header.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Classes = { "h1" }, Text = "Customers & suppliers" },
                new TextBlock { Classes = { "caption" }, Text = "Who owes what, statements, and money received or paid." },
            },
        });

        // Filter chips and the total for the selected filter.
        var filterRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(filterRow, Dock.Top);
        listPane.Children.Add(filterRow);

        var filterName = new TextBlock { FontSize = 12, Classes = { "brand" } };
        filterName.Bind(TextBlock.TextProperty, new Binding("DueLabel"));
        // The money class is shared with contact balances and statement amounts, so one style rule
        // can format all of them alike.
        var filterTotal = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, Classes = { "brand", "money" } };
        filterTotal.Bind(TextBlock.TextProperty, new Binding("DueTotal"));
        var filterCount = new TextBlock { FontSize = 12, Classes = { "brand" } };
        // The count is wrapped in parentheses by the format, e.g. a count of 3 shows as "(3)".
        filterCount.Bind(TextBlock.TextProperty, new Binding("DueCount") { StringFormat = "({0})" });

        // The pill is docked right before the chips are added, so the chips fill the rest of the
        // row.
        var totalPill = new Border
        {
            Classes = { "pill", "brand" },
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { filterName, filterTotal, filterCount },
            },
        };
        DockPanel.SetDock(totalPill, Dock.Right);
        filterRow.Children.Add(totalPill);

        // The items panel is swapped for a horizontal StackPanel so the chips sit in one line. The
        // -8 bottom margin lets the row below start 8 px higher than the chip list's own height
        // would allow.
        var filterChips = new ListBox
        {
            Classes = { "chips" },
            Margin = new Thickness(0, 0, 0, -8),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
        };
        filterChips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Kinds"));
        // The selected chip is two-way bound, so picking a chip sets Kind and setting
        // Kind in code moves the highlight.
        filterChips.Bind(ListBox.SelectedItemProperty, new Binding("Kind"));
        // ShowKinds hides only the chips; the total pill in the same row stays visible.
        filterChips.Bind(Visual.IsVisibleProperty, new Binding("ShowKinds"));
        filterRow.Children.Add(filterChips);

        // Search row.
        var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(searchRow, Dock.Top);
        listPane.Children.Add(searchRow);

        // Right-docked items are placed from the right edge in the order added. The remind button
        // therefore sits at the far right, the checkbox to its left, and the search box fills the
        // rest.
        var remindButton = new Button { Content = "Remind everyone", Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(remindButton, Dock.Right);
        remindButton.Bind(Button.CommandProperty, new Binding("RemindAllCommand"));
        // Visibility here follows CanRemindAll, a separate property from the CanCreate used by the
        // add button.
        remindButton.Bind(Visual.IsVisibleProperty, new Binding("CanRemindAll"));
        searchRow.Children.Add(remindButton);

        var onlyWithDues = new CheckBox { Content = "Only with dues", Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(onlyWithDues, Dock.Right);
        // IsChecked binds two-way by default, so ticking the box writes DueOnly back.
        onlyWithDues.Bind(CheckBox.IsCheckedProperty, new Binding("DueOnly"));
        searchRow.Children.Add(onlyWithDues);

        // The 40 px left padding keeps typed text clear of the overlaid icon. The icon starts at
        // 13 px and is 18 px wide, ending at 31, which leaves a 9 px gap before the text at 40.
        var searchBox = new TextBox
        {
            Watermark = "Search by name, phone or code",
            Padding = new Thickness(40, 9, 12, 9),
        };
        // Text binds two-way by default, so each edit updates Search.
        searchBox.Bind(TextBox.TextProperty, new Binding("Search"));
        // Hit testing is off so a click on the icon goes to the text box underneath and focuses
        // it.
        var searchIcon = new Icon
        {
            Width = 18,
            Height = 18,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(13, 0, 0, 0),
        };
        searchIcon.SetValue(Icon.DataProperty, StaticResource("IconSearch"));
        searchIcon.Bind(Icon.ForegroundProperty, new DynamicResourceExtension("Subtle"));
        // A plain Panel stacks both children in the same area. The icon is added second, so it
        // draws over the box.
        searchRow.Children.Add(new Panel { Children = { searchBox, searchIcon } });

        // Message notice: a plain message, or an error in the danger style.
        var messageText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        // The danger class is toggled on both the text and its border, so both pick up error
        // styling only while MessageIsError is true.
        messageText.BindClass("danger", new Binding("MessageIsError"), null);
        var messageNotice = new Border
        {
            Classes = { "notice" },
            Margin = new Thickness(0, 0, 0, 12),
            Child = messageText,
        };
        DockPanel.SetDock(messageNotice, Dock.Top);
        messageNotice.BindClass("danger", new Binding("MessageIsError"), null);
        // The notice shows whenever Message is non-null, so an empty string still shows an empty
        // notice box.
        messageNotice.Bind(Visual.IsVisibleProperty, new Binding("Message") { Converter = ObjectConverters.IsNotNull });
        listPane.Children.Add(messageNotice);

        // Contact list.
        var emptyText = new TextBlock
        {
            Classes = { "muted" },
            Text = "Nobody here yet.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The empty text and listBody share one Panel and are bound to IsEmpty and its negation,
        // so exactly one of them shows at a time.
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));

        var listBody = new DockPanel();
        // A leading "!" in an Avalonia binding path negates the bound boolean.
        listBody.Bind(Visual.IsVisibleProperty, new Binding("!IsEmpty"));

        // Load more is added and docked to the bottom before the rows list. It therefore stays
        // below the list, and the list, as the last child, fills the height between the header and
        // this button.
        var loadMore = new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 8),
            Content = "Load more",
        };
        DockPanel.SetDock(loadMore, Dock.Bottom);
        loadMore.Bind(Button.CommandProperty, new Binding("LoadMoreCommand"));
        loadMore.Bind(Visual.IsVisibleProperty, new Binding("HasMore"));
        listBody.Children.Add(loadMore);

        // The fixed 160 column matches the balance column in ContactRowView, so the header lines
        // up over the balances.
        var balanceHeader = new TextBlock
        {
            Classes = { "overline" },
            Text = "BALANCE",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(balanceHeader, 1);
        var listHeader = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,160"),
                Margin = new Thickness(18, 12, 18, 8),
                Children =
                {
                    new TextBlock { Classes = { "overline" }, Text = "NAME · PHONE" },
                    balanceHeader,
                },
            },
        };
        DockPanel.SetDock(listHeader, Dock.Top);
        listHeader.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Line"));
        listBody.Children.Add(listHeader);

        // FuncDataTemplate<ContactRow> only matches ContactRow items. The lambda ignores both of
        // its arguments and builds a fresh row, whose bindings then resolve against the item set
        // as its data context.
        var rowsList = new ListBox
        {
            Background = Brushes.Transparent,
            ItemTemplate = new FuncDataTemplate<ContactRow>((_, _) => ContactRowView()),
        };
        rowsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Selecting a row sets Selected, which drives what the detail card shows.
        rowsList.Bind(ListBox.SelectedItemProperty, new Binding("Selected"));
        listBody.Children.Add(rowsList);

        // Zero padding lets the header's bottom line and the rows run to the card's edges.
        listPane.Children.Add(new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Child = new Panel { Children = { emptyText, listBody } },
        });

        // Detail card for the selected contact.
        var closeIcon = new Icon { Width = 18, Height = 18 };
        // Icon geometry is read once through StaticResource, while the foreground follows the
        // Muted resource dynamically.
        closeIcon.SetValue(Icon.DataProperty, StaticResource("IconClose"));
        closeIcon.Bind(Icon.ForegroundProperty, new DynamicResourceExtension("Muted"));
        var closeButton = new Button { Classes = { "ghost", "icon" }, Content = closeIcon };
        DockPanel.SetDock(closeButton, Dock.Right);
        closeButton.Bind(Button.CommandProperty, new Binding("ClosePanelCommand"));
        ToolTip.SetTip(closeButton, "Close");

        // The card has a fixed width, so a long title is cut with an ellipsis instead of pushing
        // the close button out.
        var selectedHeader = new TextBlock { Classes = { "h2" }, TextTrimming = TextTrimming.CharacterEllipsis };
        selectedHeader.Bind(TextBlock.TextProperty, new Binding("PanelTitle"));
        var selectedSubHeader = new TextBlock { Classes = { "caption" } };
        selectedSubHeader.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
        // The sub-header collapses when BalanceText is null, for example when no balance is shown.
        selectedSubHeader.Bind(Visual.IsVisibleProperty, new Binding("BalanceText") { Converter = ObjectConverters.IsNotNull });

        // The close button is docked right and listed first, so the title stack fills the width to
        // its left.
        var detailHeader = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                closeButton,
                new StackPanel { Spacing = 2, Children = { selectedHeader, selectedSubHeader } },
            },
        };
        DockPanel.SetDock(detailHeader, Dock.Top);

        var panelErrorText = new TextBlock { Classes = { "danger" }, TextWrapping = TextWrapping.Wrap };
        panelErrorText.Bind(TextBlock.TextProperty, new Binding("PanelError"));
        // This notice always carries the danger class, unlike the list's message notice, which
        // toggles it.
        var panelError = new Border
        {
            Classes = { "notice", "danger" },
            Margin = new Thickness(0, 10, 0, 0),
            Child = panelErrorText,
        };
        DockPanel.SetDock(panelError, Dock.Bottom);
        // The panel error is docked to the bottom of the card, outside the scroll area, so it
        // stays in view while the form scrolls.
        panelError.Bind(Visual.IsVisibleProperty, new Binding("PanelError") { Converter = ObjectConverters.IsNotNull });

        // Contact fields.
        var nameBox = new TextBox { MaxLength = 60 };
        // Name is capped at 60 characters here and business name at 120, so longer pasted text is
        // cut at the box.
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        var businessNameBox = new TextBox { MaxLength = 120 };
        businessNameBox.Bind(TextBox.TextProperty, new Binding("BusinessName"));
        var businessNameField = new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Classes = { "label" }, Text = "Business name" }, businessNameBox },
        };
        Grid.SetColumn(businessNameField, 1);
        var nameRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children = { new TextBlock { Classes = { "label" }, Text = "Name" }, nameBox },
                },
                businessNameField,
            },
        };
        // Name, contact and notes fields are all disabled together while Busy is true.
        nameRow.Bind(InputElement.IsEnabledProperty, new Binding("!Busy"));

        // The watermark only shows a phone layout; the box itself places no limit on the length or
        // format of what is typed.
        var phoneBox = new TextBox { Watermark = "01XXXXXXXXX" };
        phoneBox.Bind(TextBox.TextProperty, new Binding("Phone"));
        var emailBox = new TextBox();
        emailBox.Bind(TextBox.TextProperty, new Binding("Email"));
        var emailField = new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Classes = { "label" }, Text = "Email" }, emailBox },
        };
        Grid.SetColumn(emailField, 1);
        var contactRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children = { new TextBlock { Classes = { "label" }, Text = "Phone" }, phoneBox },
                },
                emailField,
            },
        };
        contactRow.Bind(InputElement.IsEnabledProperty, new Binding("!Busy"));

        // Notes are capped at 1000 characters.
        var notesBox = new TextBox { MaxLength = 1000 };
        notesBox.Bind(TextBox.TextProperty, new Binding("Notes"));
        var notesField = new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Classes = { "label" }, Text = "Notes" }, notesBox },
        };
        notesField.Bind(InputElement.IsEnabledProperty, new Binding("!Busy"));

        var saveButton = new Button
        {
            Classes = { "soft" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Save",
        };
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        // Visible when not Busy or when IsNew. For an existing contact the button hides while Busy
        // is true. For a new contact it stays visible even while Busy, because IsNew alone
        // satisfies the Or.
        saveButton.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings = { new Binding("!Busy"), new Binding("IsNew") },
        });

        // Money received or paid.
        var paymentTitle = new TextBlock { Classes = { "h3" } };
        // The payment title, like the button text further down, comes from the view model, so the
        // same panel can read as either money received or money paid.
        paymentTitle.Bind(TextBlock.TextProperty, new Binding("PayTitle"));

        var amountBox = new TextBox { Watermark = "0" };
        amountBox.Bind(TextBox.TextProperty, new Binding("Amount"));
        // Each PaymentMethod is shown by its Name; the selected object itself is written back to
        // Method.
        var paymentMethodBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<PaymentMethod>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") }),
        };
        paymentMethodBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Methods"));
        // SelectedItem binds two-way, so a Method set in code also changes the choice shown.
        paymentMethodBox.Bind(ComboBox.SelectedItemProperty, new Binding("Method"));
        var paidByField = new StackPanel
        {
            Spacing = 4,
            Children = { new TextBlock { Classes = { "label" }, Text = "Paid by" }, paymentMethodBox },
        };
        Grid.SetColumn(paidByField, 1);
        var paymentRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children = { new TextBlock { Classes = { "label" }, Text = "Amount" }, amountBox },
                },
                paidByField,
            },
        };

        var referenceBox = new TextBox { Watermark = "Reference / transaction ID (optional)" };
        referenceBox.Bind(TextBox.TextProperty, new Binding("Reference"));

        // The button has no fixed Content; it gets its text from PayButton below.
        var savePaymentButton = new Button
        {
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // The button text comes from PayButton, so one button serves both money received and money
        // paid wording.
        savePaymentButton.Bind(ContentControl.ContentProperty, new Binding("PayButton"));
        savePaymentButton.Bind(Button.CommandProperty, new Binding("PayCommand"));

        // The title, amount and method row, reference and button stack top to bottom with 10 px
        // between them.
        var paymentPanel = new Border
        {
            Classes = { "panel" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { paymentTitle, paymentRow, referenceBox, savePaymentButton },
            },
        };
        // Unlike the contact fields, the payment inputs are not tied to Busy. They hide only
        // through CanPay.
        paymentPanel.Bind(Visual.IsVisibleProperty, new Binding("CanPay"));

        // Goods given on credit.
        var creditAmountBox = new TextBox { Watermark = "Amount" };
        // The amount is edited as text; turning it into a number is left to the binding and the
        // GaveAmount property.
        creditAmountBox.Bind(TextBox.TextProperty, new Binding("GaveAmount"));
        var creditNotesBox = new TextBox { Watermark = "What for (optional)", MaxLength = 120 };
        // The note goes in the second column; the amount box stays in the first column by default.
        Grid.SetColumn(creditNotesBox, 1);
        creditNotesBox.Bind(TextBox.TextProperty, new Binding("GaveNote"));

        var addCreditButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = "Add to baki",
        };
        addCreditButton.Bind(Button.CommandProperty, new Binding("GaveCommand"));

        // This panel has a fixed heading, while the payment panel's heading is bound to PayTitle.
        var creditPanel = new Border
        {
            Classes = { "panel" },
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Classes = { "h3" }, Text = "Gave on credit" },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        ColumnSpacing = 10,
                        Children = { creditAmountBox, creditNotesBox },
                    },
                    addCreditButton,
                },
            },
        };
        // The credit panel shows only while CanGave is true.
        creditPanel.Bind(Visual.IsVisibleProperty, new Binding("CanGave"));

        // Statement.
        var sendWhatsApp = new Button { Content = "Send on WhatsApp" };
        // Docked right and listed before the heading, so the heading fills the width to its left.
        DockPanel.SetDock(sendWhatsApp, Dock.Right);
        sendWhatsApp.Bind(Button.CommandProperty, new Binding("SendStatementCommand"));
        // The WhatsApp button shows only while CanSendStatement is true, even when the statement
        // itself is visible.
        sendWhatsApp.Bind(Visual.IsVisibleProperty, new Binding("CanSendStatement"));

        var amountHeader = new TextBlock
        {
            Classes = { "overline" },
            Text = "AMOUNT · BALANCE",
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(amountHeader, 1);
        // The header grid and each statement row grid size their Auto columns on their own. They
        // still line up because both right-align their amount text against the same right edge.
        var statementHeader = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 4),
                Children =
                {
                    new TextBlock { Classes = { "overline" }, Text = "ENTRY · DATE" },
                    amountHeader,
                },
            },
        };
        statementHeader.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Line"));

        // A plain ItemsControl, so statement lines cannot be selected, unlike the contact rows.
        var statementList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StatementRow>((_, _) => StatementRowView()),
        };
        statementList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Statement"));

        var statementSection = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new DockPanel
                {
                    Children =
                    {
                        sendWhatsApp,
                        new TextBlock
                        {
                            Classes = { "overline" },
                            Text = "STATEMENT (LATEST FIRST)",
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
                statementHeader,
                statementList,
            },
        };
        // The whole statement block, including its send button, hides when CanSeeStatement is false.
        statementSection.Bind(Visual.IsVisibleProperty, new Binding("CanSeeStatement"));

        // Sections stack in this order: name, contact, notes, Save, payment, credit, statement.
        // Hidden sections take no space, so the ones below move up.
        var detailForm = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 0, 14, 0),
            Children = { nameRow, contactRow, notesField, saveButton, paymentPanel, creditPanel, statementSection },
        };

        // Inside the card, the header is docked top and the error bottom, and the ScrollViewer, as
        // the last child, gets the height between them.
        var detailCard = new Border
        {
            Classes = { "card" },
            Width = 440,
            Margin = new Thickness(20, 0, 0, 0),
            Child = new DockPanel
            {
                Children = { detailHeader, panelError, new ScrollViewer { Content = detailForm } },
            },
        };
        Grid.SetColumn(detailCard, 1);
        // The card shows while the panel is open: a selected contact or a new one.
        detailCard.Bind(Visual.IsVisibleProperty, new Binding("PanelOpen"));
        // Added after the list pane, so it is laid out in the second grid column.
        rootGrid.Children.Add(detailCard);

        // Reminder confirmation dialog.
        var remindSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        remindSummary.Bind(TextBlock.TextProperty, new Binding("RemindText"));
        var remindConfirmStatus = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        // The same RemindLeftOut text appears in both reminder dialogs.
        remindConfirmStatus.Bind(TextBlock.TextProperty, new Binding("RemindLeftOut"));

        var cancelRemind = new Button { Content = "Cancel" };
        cancelRemind.Bind(Button.CommandProperty, new Binding("CloseRemindCommand"));
        var sendSms = new Button { Classes = { "primary" }, Content = "Send SMS" };
        sendSms.Bind(Button.CommandProperty, new Binding("SendRemindersCommand"));

        // The -24, -20, -20, -20 margin cancels the root grid's 24, 20, 20, 20 margin, so the
        // scrim covers the view from edge to edge.
        var remindConfirm = new Border
        {
            Margin = new Thickness(-24, -20, -20, -20),
            Child = new Border
            {
                Classes = { "card" },
                Width = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Classes = { "h2" }, Text = "Remind everyone" },
                        remindSummary,
                        remindConfirmStatus,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { cancelRemind, sendSms },
                        },
                    },
                },
            },
        };
        // Spanning both columns and added after the list and card, the overlay draws over both
        // panes.
        Grid.SetColumnSpan(remindConfirm, 2);
        remindConfirm.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Scrim"));
        // The two dialogs share one grid area and are shown by separate flags. If both were true,
        // the list dialog, added later, would draw on top.
        remindConfirm.Bind(Visual.IsVisibleProperty, new Binding("AsksRemindSms"));
        rootGrid.Children.Add(remindConfirm);

        // WhatsApp reminder list dialog.
        var remindListStatus = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        // Both dialogs show the same RemindLeftOut text.
        remindListStatus.Bind(TextBlock.TextProperty, new Binding("RemindLeftOut"));

        // Each reminder row comes from RemindRowTemplate and is fed by RemindRows.
        var remindItems = new ItemsControl
        {
            ItemTemplate = RemindRowTemplate,
        };
        remindItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("RemindRows"));

        var closeRemindList = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        // Both dialogs close through the same CloseRemindCommand.
        closeRemindList.Bind(Button.CommandProperty, new Binding("CloseRemindCommand"));

        // Uses the same margin cancelling as the SMS dialog, but with a wider 520 card to fit the
        // row list.
        var remindList = new Border
        {
            Margin = new Thickness(-24, -20, -20, -20),
            Child = new Border
            {
                Classes = { "card" },
                Width = 520,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Classes = { "h2" }, Text = "Remind everyone" },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            Text = "SMS is not set up, so send these one by one on WhatsApp. It costs nothing.",
                            TextWrapping = TextWrapping.Wrap,
                        },
                        remindListStatus,
                        new ScrollViewer { MaxHeight = 400, Content = remindItems },
                        closeRemindList,
                    },
                },
            },
        };
        Grid.SetColumnSpan(remindList, 2);
        remindList.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Scrim"));
        remindList.Bind(Visual.IsVisibleProperty, new Binding("AsksRemindList"));
        rootGrid.Children.Add(remindList);

        // Ends the batch begun before the tree was built.
        rootView.EndInit();
        NameScope.SetNameScope(rootView, nameScope);
        // Completing the scope closes it to any further name registration.
        nameScope.Complete();
    }

    /// <summary>A contact in the list: name and phone on the left, the balance on the right in
    /// the danger colour when they owe us and the success colour when we owe them.</summary>
    private static Control ContactRowView()
    {
        // A balance cell whose colour is chosen by classes rather than a fixed brush, so styles
        // decide the actual colours.
        var balance = new TextBlock
        {
            Classes = { "money" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("BalanceText"),
        };
        // Both classes are bound on their own. TheyOwe true with WeOwe false gives danger only.
        // When both are false, for example at a zero balance, neither class applies and the text
        // keeps its default colour.
        balance.BindClass("danger", new Binding("TheyOwe"), null);
        balance.BindClass("success", new Binding("WeOwe"), null);
        Grid.SetColumn(balance, 1);
        // The "*,160" columns match the list header, so names share the flexible width and
        // balances stay in a 160 px column.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,160"),
            Margin = new Thickness(6, 4, 6, 4),
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("Name") },
                        new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("Sub") },
                    },
                },
                balance,
            },
        };
    }

    /// <summary>A statement line: what and when on the left, the amount and the running balance
    /// on the right.</summary>
    private static Control StatementRowView()
    {
        // The amount is on top and the running balance is below in caption style, both
        // right-aligned.
        var amounts = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new TextBlock { Classes = { "money" }, HorizontalAlignment = HorizontalAlignment.Right, [!TextBlock.TextProperty] = new Binding("Amount") },
                new TextBlock { Classes = { "caption", "money" }, HorizontalAlignment = HorizontalAlignment.Right, [!TextBlock.TextProperty] = new Binding("Balance") },
            },
        };
        Grid.SetColumn(amounts, 1);
        // Only a bottom border is drawn, giving one separator line under each entry.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Title") },
                            new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("Date") },
                        },
                    },
                    amounts,
                },
            },
        };
        // The separator brush is a dynamic resource, so it follows later changes to the Line
        // resource.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("Line"));
        return row;
    }
}
