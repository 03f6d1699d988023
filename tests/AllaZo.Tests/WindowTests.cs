using System.Windows.Forms;
using static AllaZo.Tests.Programs;
using static AllaZo.Tests.Ui;

namespace AllaZo.Tests;

/// <summary>The screen jobs, through MainForm as the program builds it.</summary>
public class WindowTests
{
    [Fact]
    public void TheFourViewsSwitch() => Run(() =>
    {
        using var form = Window(Core());
        bool Seen(string heading) => Find<Label>(form, heading).Visible;
        Assert.True(Seen("Последняя ячейка"));
        Click(form, "Настройки");
        Assert.True(Seen("Предпросмотр этикетки"));
        Assert.False(Seen("Последняя ячейка"));
        Click(form, "К печати");
        Click(form, "Журнал");
        Assert.True(Seen("Последние действия"));
        Click(form, "Подробнее");
        Assert.True(Seen("Подробности выбранной этикетки"));
        Click(form, "К печати");
        Assert.True(Seen("Последняя ячейка"));
    });

    [Fact]
    public void ManualCellPrintsOneLabelWithoutQr() => Run(() =>
    {
        var sent = new List<VirtualCard>();
        using var form = Window(Core(), (card, _) => sent.Add(card));
        Drive(() => Menu(form, "Ручная печать ▾", "Напечатать одну ячейку"), On("Ручная ячейка", d => { Find<TextBox>(d, "").Text = "32-1"; Click(d, "Напечатать одну"); }));
        Pump(() => sent.Count > 0);
        Assert.Equal("32-1", Assert.Single(sent).Cell);
        Assert.Equal("none", sent[0].LabelSettings.Qr);
    });

    [Fact]
    public void PrintThatNeedsTheLicenceShowsItsReasonAndSendsNothing() => Run(() =>
    {
        var sent = 0; var core = Core();
        using var license = Refusing(core.DataRoot);
        using var form = Window(core, (_, _) => sent++, license);
        var seen = Drive(() => Menu(form, "Ручная печать ▾", "Напечатать одну ячейку"),
            On("Ручная ячейка", d => { Find<TextBox>(d, "").Text = "32-1"; Click(d, "Напечатать одну"); }),
            On("", m => Click(m, "OK")));
        Assert.Equal("Ручная печать не завершена: " + license.Snapshot.Message, seen[1]);
        Assert.Equal(0, sent);
    });

    [Fact]
    public void BarcodeDialogPreviewsTheCodeAndItsPrintNeedsAPermit() => Run(() =>
    {
        using var form = Window(Core());
        var seen = Drive(() => Menu(form, "Ручная печать ▾", "Штрихкод"),
            On("Печать штрихкода", d =>
            {
                var code = Find<TextBox>(d, "Код товара");
                code.Text = "штрихкод";
                Assert.False(Find<Button>(d, "Напечатать").Enabled);
                code.Text = "ii0001234567";
                Assert.True(Find<PictureBox>(d, "Предпросмотр штрихкода").Image != null, Message(d));
                Click(d, "Напечатать");
            }),
            On("", m => Click(m, "OK")));
        Assert.StartsWith("Передача штрихкода не подтверждена", seen[1]);
    });

    [Fact]
    public void RangeDialogPrintsTheRangeAndSavesItsLedger() => Run(() =>
    {
        var sent = new List<string>(); var core = Core();
        using var form = Window(core, (card, _) => sent.Add(card.Cell));
        Drive(() => Menu(form, "Ручная печать ▾", "Напечатать диапазон ячеек"),
            On("Печать диапазона ячеек", d =>
            {
                var numbers = All(d).OfType<NumericUpDown>().ToArray();
                numbers[0].Value = 7; numbers[1].Value = 3;
                Click(d, "Напечатать диапазон");
            }),
            On("Подтверждение диапазона", m => Click(m, "Yes")),
            On("Печать диапазона ячеек", d => Click(d, "Закрыть"), d => Message(d).Contains("Операция завершена")));
        Assert.Equal(["7", "8", "9"], sent);
        var saved = Assert.Single(new RangeLedger(core.DataRoot).Load());
        Assert.Equal(("complete", 3), (saved.State, saved.Submitted));
    });

    [Fact]
    public void AttentionDialogListsAHeldJob() => Run(() =>
    {
        var core = Core(); var card = Card("44-2");
        core.Accept(card, false);
        core.Queue.Set(card, "held", "Принтер недоступен");
        using var form = Window(core);
        Click(form, "Журнал");
        var seen = Drive(() => Click(form, "Требуют внимания · 1"), On("Этикетки, требующие внимания", d =>
        {
            var row = Assert.Single(Find<ListView>(d, "Этикетки, требующие внимания").Items.Cast<ListViewItem>());
            Assert.Equal("44-2", row.SubItems[2].Text);
            Click(d, "Закрыть");
        }));
    });

    [Fact]
    public void EventsJournalShowsTheEvents() => Run(() =>
    {
        var core = Core();
        core.Accept(Card(), false);
        using var form = Window(core);
        Click(form, "Журнал");
        Click(form, "Журнал событий");
        var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "ЯчейкаПро · Журнал событий");
        var rows = Find<ListView>(dialog, "Журнал связи и состояния программы").Items;
        Assert.Equal(core.Journal.Snapshot().Length, rows.Count);
        Assert.Contains(rows.Cast<ListViewItem>(), r => r.SubItems[2].Text == DiagnosticCatalog.For("job_accepted").Message);
        Click(dialog, "Закрыть");
    });
}
