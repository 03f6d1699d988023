/*
 * Builds the whole window's control tree in one pass and wires the click handlers that move
 * between its views. A five-row root table holds the header, a collapsed notification row, the
 * automatic-print banner row, a shared view host and a footer count. The main, settings, details
 * and journal views all sit docked in that host, and ShowAppearanceView chooses which one is
 * shown. Controls held in the form's own fields get their styling, layout and handlers here, and
 * the settings and details views are filled by their own builder methods. The method ends by
 * showing the main view and refreshing header and selection state, so those fields must already
 * exist when it runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AllaZo;

public sealed partial class MainForm
{
    /// <summary>
    /// Calling this a second time would add another root table and attach duplicate handlers. The
    /// pairing and startup controls are only passed on to BuildSettingsAppearance, and export is
    /// only styled and placed in the journal list header.
    /// </summary>
    private void BuildAppearance(Button pairing, Button export, CheckBox startup)
    {
        var workArea = Screen.FromControl(this).WorkingArea;
        // Clamping to the working area keeps the window able to fit a small screen. For example, a
        // 1366x680 working area gives a minimum size of 960x680.
        MinimumSize = new(Math.Min(960, workArea.Width), Math.Min(720, workArea.Height));

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new(20, 12, 20, 8), BackColor = Canvas };
        // The fixed rows are the header (66), the notification row (48, collapsed to 0 below) and
        // the banner (40). The 100% row that follows is the view host and takes whatever height is
        // left after these and the 28px footer.
        foreach (var h in new[] { 66, 48, 40 }) root.RowStyles.Add(new(SizeType.Absolute, h));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 28));
        Controls.Add(root);

        // The brand block takes the leftover width. The license button, manual-print menu button
        // and navigation panel sit in fixed columns 1, 2 and 3, matching the cell indices used in
        // the Add calls below.
        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Margin = new(0) };
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.Absolute, 180));
        header.ColumnStyles.Add(new(SizeType.Absolute, 172));
        header.ColumnStyles.Add(new(SizeType.Absolute, 138));
        root.Controls.Add(header, 0, 0);
        var brand = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new(0) };
        brand.Controls.Add(new BrandMark { Margin = new(0, 0, 12, 0) });
        brand.Controls.Add(new Label { Text = "ЯчейкаПро", Font = new("Segoe UI", 22F, FontStyle.Bold), ForeColor = Ink, Size = new(226, 46), TextAlign = ContentAlignment.MiddleLeft, Margin = new(0) });
        brand.Controls.Add(new Label { Text = BuildVersion.Text, ForeColor = Muted, AutoSize = true, Margin = new(0, 18, 0, 0) });
        header.Controls.Add(brand, 0, 0);
        foreach (var button in new[] { printPageButton, settingsButton, licenseButton })
        {
            StyleButton(button, false);
            button.Dock = DockStyle.Top;
            button.Height = 44;
            button.Margin = new(6, 0, 0, 0);
        }
        printPageButton.Text = "К печати";
        settingsButton.Text = "Настройки";
        var navigation = new Panel { Dock = DockStyle.Fill, Margin = new(0) };
        navigation.Controls.Add(printPageButton);
        navigation.Controls.Add(settingsButton);
        header.Controls.Add(licenseButton, 1, 0);
        header.Controls.Add(navigation, 3, 0);
        StyleButton(manualMenuButton, primary: true);
        manualMenuButton.Text = "Ручная печать ▾";
        manualMenuButton.Dock = DockStyle.Top;
        manualMenuButton.Height = 44;
        header.Controls.Add(manualMenuButton, 2, 0);
        // The strip is assigned to the button as its context menu, so a right-click on the button
        // opens it as well.
        var manualMenu = new ContextMenuStrip();
        manualMenuButton.ContextMenuStrip = manualMenu;
        manualMenu.Items.Add("Напечатать одну ячейку", null, async (_, _) =>
        {
            // The menu item checks the button's Enabled state again at click time, so an action
            // the form has disabled cannot run from the menu.
            if (manualCellButton.Enabled) await PrintManualCell();
        });
        manualMenu.Items.Add("Напечатать диапазон ячеек", null, (_, _) =>
        {
            if (rangeButton.Enabled) ShowRangeDialog();
        });
        // This item is kept by reference, while the first two are reached by index 0 and 1 in the
        // click handler. Those indexes depend on the order of the Add calls above.
        var barcodeMenuItem = manualMenu.Items.Add("Штрихкод", null, async (_, _) => await PrintManualBarcode());
        manualMenuButton.Click += (_, _) =>
        {
            // Enabled states are recomputed just before each show, so the menu mirrors the current
            // button states and CanOpenBarcode. It opens directly below the button's left edge.
            manualMenu.Items[0].Enabled = manualCellButton.Enabled;
            manualMenu.Items[1].Enabled = rangeButton.Enabled;
            barcodeMenuItem.Enabled = CanOpenBarcode;
            manualMenu.Show(manualMenuButton, new Point(0, manualMenuButton.Height));
        };
        // The menu strip is not in the form's Controls collection, so it is disposed explicitly
        // when the form is disposed.
        Disposed += (_, _) => manualMenu.Dispose();
        printPageButton.Click += (_, _) => ShowAppearanceView(mainView);
        settingsButton.Click += (_, _) => ShowAppearanceView(settingsView);

        var notificationLayer = new Panel { Dock = DockStyle.Fill, Margin = new(0) };
        root.Controls.Add(notificationLayer, 0, 1);
        notificationLayer.Visible = false;
        // Setting the row height to 0 overrides the 48px style added earlier. Showing
        // notifications therefore needs both Visible and a nonzero height restored on this row.
        root.RowStyles[1].Height = 0;
        workflowBanner.Dock = DockStyle.Fill;
        workflowBanner.TextAlign = ContentAlignment.MiddleLeft;
        workflowBanner.Padding = new(12, 0, 12, 0);
        workflowBanner.Margin = new(0, 0, 0, 7);
        // With AutoEllipsis, long status text is cut with an ellipsis instead of wrapping inside
        // the fixed 40px row.
        workflowBanner.AutoEllipsis = true;
        workflowBanner.Font = new("Segoe UI", 9F);
        workflowBanner.AccessibleName = "Состояние автоматической печати";
        var workflowRow = new Panel { Dock = DockStyle.Fill, Margin = new(0) };
        workflowRow.Controls.Add(workflowBanner);
        StyleButton(resumeAutomaticButton, false);
        resumeAutomaticButton.Dock = DockStyle.Right;
        resumeAutomaticButton.Width = 260;
        workflowRow.Controls.Add(resumeAutomaticButton);
        // Moving the banner to the front of the z-order makes docking place the right-docked 260px
        // button first. The banner then fills only the width that remains.
        workflowBanner.BringToFront();
        root.Controls.Add(workflowRow, 0, 2);

        viewHost.Dock = DockStyle.Fill;
        viewHost.Margin = new(0);
        root.Controls.Add(viewHost, 0, 3);
        // All four views fill the same host and overlap there. Which one is visible is left to
        // ShowAppearanceView.
        foreach (var view in new[] { mainView, settingsView, detailsView, journalView }) { view.Dock = DockStyle.Fill; view.BackColor = Canvas; viewHost.Controls.Add(view); }
        var journalLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new(0)
        };
        // The journal view is split 56/44. The top part holds the preview and the selected-label
        // panel, and the bottom part holds the action list.
        journalLayout.RowStyles.Add(new(SizeType.Percent, 56));
        journalLayout.RowStyles.Add(new(SizeType.Percent, 44));
        journalView.Controls.Add(journalLayout);

        var journalTop = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new(0, 0, 0, 12) };
        journalTop.ColumnStyles.Add(new(SizeType.Percent, 49));
        journalTop.ColumnStyles.Add(new(SizeType.Percent, 51));
        journalLayout.Controls.Add(journalTop, 0, 0);
        var preview = Surface();
        preview.Dock = DockStyle.Fill;
        preview.Padding = new(18, 12, 18, 12);
        preview.Margin = new(0, 0, 10, 0);
        journalTop.Controls.Add(preview, 0, 0);
        var previewLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new(0) };
        // The preview rows are the title (32), the label frame (the rest), the paper caption (22)
        // and the two manual-print buttons (42).
        previewLayout.RowStyles.Add(new(SizeType.Absolute, 32));
        previewLayout.RowStyles.Add(new(SizeType.Percent, 100));
        previewLayout.RowStyles.Add(new(SizeType.Absolute, 22));
        previewLayout.RowStyles.Add(new(SizeType.Absolute, 42));
        preview.Controls.Add(previewLayout);
        var previewTitle = Heading("Этикетка", 17F);
        previewTitle.Dock = DockStyle.Fill;
        previewLayout.Controls.Add(previewTitle, 0, 0);
        var frame = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(4), Margin = new(0, 4, 0, 4) };
        picture.Dock = DockStyle.Fill;
        picture.AccessibleName = "Предпросмотр выбранной этикетки";
        frame.Controls.Add(picture);
        emptyPreview.Text = "Ждём данные от расширения\nЗдесь появится этикетка";
        emptyPreview.ForeColor = Muted;
        emptyPreview.TextAlign = ContentAlignment.MiddleCenter;
        emptyPreview.Dock = DockStyle.Fill;
        emptyPreview.BackColor = Color.White;
        // The picture and the placeholder label fill the same white frame and overlap. The frame's
        // 4px padding leaves a white border around them.
        frame.Controls.Add(emptyPreview);
        previewLayout.Controls.Add(frame, 0, 1);
        paperCaption.Dock = DockStyle.Fill;
        paperCaption.TextAlign = ContentAlignment.MiddleCenter;
        paperCaption.ForeColor = Muted;
        paperCaption.Font = new("Segoe UI", 9F);
        previewLayout.Controls.Add(paperCaption, 0, 2);
        StyleButton(rangeButton, false);
        rangeButton.Dock = DockStyle.Fill;
        rangeButton.Margin = new(6, 0, 0, 0);
        // A disabled button raises no Click, so this handler needs no Enabled check, unlike the
        // menu items.
        rangeButton.Click += (_, _) => ShowRangeDialog();
        StyleButton(manualCellButton, false);
        manualCellButton.Text = "Напечатать ячейку вручную";
        manualCellButton.Dock = DockStyle.Fill;
        manualCellButton.Margin = new(0);
        var manualActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new(0) };
        manualActions.ColumnStyles.Add(new(SizeType.Percent, 56));
        manualActions.ColumnStyles.Add(new(SizeType.Percent, 44));
        // This later assignment is the text that stays on the button. The same holds for the
        // margin set just below, which leaves a 6px gap before the range button.
        manualCellButton.Text = "Одна ячейка вручную";
        manualCellButton.Margin = new(0, 0, 6, 0);
        manualActions.Controls.Add(manualCellButton, 0, 0);
        manualActions.Controls.Add(rangeButton, 1, 0);
        previewLayout.Controls.Add(manualActions, 0, 3);
        manualCellButton.Click += async (_, _) => await PrintManualCell();

        var status = Surface();
        status.Dock = DockStyle.Fill;
        status.Padding = new(60, 30, 60, 30);
        status.Margin = new(0);
        mainView.Controls.Add(status);
        var statusLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Margin = new(0) };
        statusLayout.RowStyles.Add(new(SizeType.Absolute, 42));
        statusLayout.RowStyles.Add(new(SizeType.Percent, 100));
        // After the 42px title and the number row that takes the remaining height come the
        // transfer caption, the note, the reprint button, the hint and the journal button, in that
        // order.
        foreach (var height in new[] { 32, 26, 64, 28, 42 }) statusLayout.RowStyles.Add(new(SizeType.Absolute, height));
        status.Controls.Add(statusLayout);
        lastCellTitle.Font = new("Segoe UI", 16F, FontStyle.Bold);
        lastCellTitle.ForeColor = Muted;
        lastCellTitle.Dock = DockStyle.Fill;
        lastCellTitle.TextAlign = ContentAlignment.MiddleCenter;
        statusLayout.Controls.Add(lastCellTitle, 0, 0);
        lastCellNumber.Dock = DockStyle.Fill;
        lastCellNumber.ForeColor = Ink;
        lastCellNumber.TextAlign = ContentAlignment.MiddleCenter;
        statusLayout.Controls.Add(lastCellNumber, 0, 1);
        lastCellNumber.Paint += (_, e) =>
        {
            // Because the label has already painted its own text, clearing to white first leaves
            // only the size-fitted text drawn below.
            e.Graphics.Clear(Color.White);
            var rectangle = lastCellNumber.ClientRectangle;
            if (rectangle.Width < 1 || rectangle.Height < 1) return;
            // The starting size is 60% of the label height, clamped to the range 16–140. A 300px
            // label starts at 140, and a 50px label starts at 30.
            var fontSize = Math.Min(140F, Math.Max(16F, rectangle.Height * 0.6F));
            // The size shrinks in 2pt steps until the text fits with 12px of horizontal slack. A
            // starting size of 17 that does not fit ends at 15, because the loop stops once the
            // size is no longer above 16.
            while (fontSize > 16F)
            {
                // Each candidate font is disposed at the end of its own iteration. Only the final
                // font is used for drawing.
                using var candidate = new Font("Segoe UI", fontSize, FontStyle.Bold);
                var size = TextRenderer.MeasureText(lastCellNumber.Text, candidate);
                if (size.Width < rectangle.Width - 12 && size.Height < rectangle.Height) break;
                fontSize -= 2F;
            }
            using var font = new Font("Segoe UI", fontSize, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, lastCellNumber.Text, font, rectangle, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };
        lastTransferCaption.Dock = DockStyle.Fill;
        lastTransferCaption.TextAlign = ContentAlignment.MiddleCenter;
        lastTransferCaption.Font = new("Segoe UI", 11F);
        lastTransferCaption.ForeColor = Teal;
        statusLayout.Controls.Add(lastTransferCaption, 0, 2);
        statusLayout.Controls.Add(new Label { Text = "Программа подтверждает передачу задания, а не выход бумаги", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted, Font = new("Segoe UI", 9F) }, 0, 3);
        StyleButton(reprint, true);
        reprint.Dock = DockStyle.Fill;
        statusLayout.Controls.Add(reprint, 0, 4);
        repeatHint.Text = "Пробел в окне приёмки Ozon — повтор этикетки";
        repeatHint.Dock = DockStyle.Fill;
        repeatHint.TextAlign = ContentAlignment.MiddleCenter;
        repeatHint.Font = new("Segoe UI", 9F);
        repeatHint.ForeColor = Muted;
        statusLayout.Controls.Add(repeatHint, 0, 5);
        StyleButton(journalButton, false);
        journalButton.Text = "Журнал";
        journalButton.Dock = DockStyle.Fill;
        journalButton.Click += (_, _) => ShowAppearanceView(journalView);
        statusLayout.Controls.Add(journalButton, 0, 6);

        var selection = Surface();
        selection.Dock = DockStyle.Fill;
        selection.Padding = new(18);
        // The selected-label panel goes into the right-hand (51%) column of the journal's top row,
        // next to the preview.
        journalTop.Controls.Add(selection, 1, 0);
        var selectionLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        selectionLayout.RowStyles.Add(new(SizeType.Absolute, 42));
        selectionLayout.RowStyles.Add(new(SizeType.Percent, 100));
        selectionLayout.RowStyles.Add(new(SizeType.Absolute, 44));
        selection.Controls.Add(selectionLayout);
        var printTitle = Heading("Выбранная этикетка", 16F);
        printTitle.Dock = DockStyle.Fill;
        selectionLayout.Controls.Add(printTitle, 0, 0);
        journalSelectionCaption.Dock = DockStyle.Fill;
        journalSelectionCaption.Font = new("Segoe UI", 11F);
        journalSelectionCaption.ForeColor = Muted;
        journalSelectionCaption.Padding = new(0, 12, 0, 0);
        journalSelectionCaption.AutoEllipsis = true;
        selectionLayout.Controls.Add(journalSelectionCaption, 0, 1);
        StyleButton(print, false);
        print.Dock = DockStyle.Fill;
        selectionLayout.Controls.Add(print, 0, 2);

        var list = Surface();
        list.Dock = DockStyle.Fill;
        list.Padding = new(16, 8, 16, 10);
        list.Margin = new(0);
        journalLayout.Controls.Add(list, 0, 1);
        // The list header row holds the title (taking the leftover width) and then the recovery
        // (205), events (156), export (182) and details (124) buttons.
        var listLayout = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 5, Height = 44, Margin = new(0) };
        listLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        listLayout.ColumnStyles.Add(new(SizeType.Absolute, 205));
        listLayout.ColumnStyles.Add(new(SizeType.Absolute, 156));
        listLayout.ColumnStyles.Add(new(SizeType.Absolute, 182));
        listLayout.ColumnStyles.Add(new(SizeType.Absolute, 124));
        var listTitle = Heading("Последние действия", 15F);
        listTitle.Dock = DockStyle.Fill;
        listLayout.Controls.Add(listTitle, 0, 0);
        StyleButton(export, false);
        StyleButton(detailsButton, false);
        StyleButton(recoveryButton, false);
        // Chained assignment gives all three buttons the same dock and the same 6px left gap, with
        // a 5px gap below.
        export.Dock = detailsButton.Dock = recoveryButton.Dock = DockStyle.Fill;
        export.Margin = detailsButton.Margin = recoveryButton.Margin = new(6, 0, 0, 5);
        recoveryButton.Click += (_, _) => ShowRecoveryDialog();
        detailsButton.Text = "Подробнее";
        listLayout.Controls.Add(recoveryButton, 1, 0);
        StyleButton(eventsButton, false);
        eventsButton.Dock = DockStyle.Fill;
        eventsButton.Margin = new(6, 0, 0, 5);
        eventsButton.Click += (_, _) => ShowEventsDialog();
        listLayout.Controls.Add(eventsButton, 2, 0);
        listLayout.Controls.Add(export, 3, 0);
        listLayout.Controls.Add(detailsButton, 4, 0);
        detailsButton.Click += (_, _) => ShowAppearanceView(detailsView);
        jobs.Dock = DockStyle.Fill;
        jobs.BorderStyle = BorderStyle.None;
        jobs.Font = new("Segoe UI", 10F);
        jobs.BackColor = Color.White;
        jobs.ForeColor = Ink;
        jobs.HideSelection = false;
        jobs.AccessibleName = "Журнал этикеток";
        list.Controls.Add(jobs);
        // The list is added before the header row and so stays in front of it in the z-order. The
        // top-docked header is laid out first, and the list fills the space beneath it.
        list.Controls.Add(listLayout);
        // Owner drawing is turned on only so the column headers can get a light fill and padded,
        // ellipsised text. Items and subitems fall back to default drawing.
        jobs.OwnerDraw = true;
        jobs.DrawColumnHeader += (_, e) =>
        {
            using var brush = new SolidBrush(Color.FromArgb(239, 244, 248));
            e.Graphics.FillRectangle(brush, e.Bounds);
            // A header without a column object draws empty text. The text rectangle is inset 8px
            // on the left and narrowed by 12px overall.
            TextRenderer.DrawText(e.Graphics, e.Header?.Text ?? "", jobs.Font, new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height), Ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        jobs.DrawItem += (_, e) => e.DrawDefault = true;
        jobs.DrawSubItem += (_, e) => e.DrawDefault = true;
        // A 1x30 image list, set as the small image list, makes each row 30px tall. It is not a
        // control, so it is disposed with the form.
        var rowHeight = new ImageList { ImageSize = new(1, 30), ColorDepth = ColorDepth.Depth32Bit };
        jobs.SmallImageList = rowHeight;
        Disposed += (_, _) => rowHeight.Dispose();
        // The settings and details views are filled only after the shared views have been docked
        // into the host above.
        BuildSettingsAppearance(pairing, startup);
        BuildDetailsAppearance();
        footerCount.Dock = DockStyle.Fill;
        footerCount.ForeColor = Muted;
        footerCount.Font = new("Segoe UI", 9F);
        footerCount.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(footerCount, 0, 4);
        // The header is refreshed whenever the update text or the chosen printer changes, as well
        // as once at the end of setup.
        update.TextChanged += (_, _) => RefreshHeaderAppearance();
        printer.SelectedIndexChanged += (_, _) => RefreshHeaderAppearance();
        Disposed += (_, _) => appearanceTip.Dispose();
        // The main view is shown first, before the header and selection displays are brought up to
        // date.
        ShowAppearanceView(mainView);
        RefreshHeaderAppearance();
        RefreshSelectionAppearance();
    }
}
