namespace AllaZo;
public sealed partial class MainForm
{
    /// <summary>The range journal lives beside the other program data; one ledger per window.</summary>
    RangeLedger RangeJournal()=>rangeLedger??=new(core.DataRoot);
    /// <summary>
    /// Last number of a range (start 100, count 51 gives 150). Limits are those of the dialog: numbers
    /// 1–999999, at most 1000 labels; the message is shown to the operator as is.
    /// </summary>
    public static int RangeEnd(int start,int count)
    {
        if(start<1||start>999999)throw new ArgumentException("Начальный номер должен быть от 1 до 999999.");
        if(count<1||count>1000)throw new ArgumentException("Количество этикеток должно быть от 1 до 1000.");
        if(start+count-1>999999)throw new ArgumentException("Последний номер диапазона не может быть больше 999999.");
        return start+count-1;
    }
    /// <summary>
    /// The settings a range prints with on this printer: the saved layout (or the draft), always
    /// without QR, as RangeLedger.Create stores them.
    /// </summary>
    LabelSettings EffectiveRangeSettings(string printer){var settings=labelPreferences?.Load(printer)??core.LegacyLayout??DraftLabel();settings.Qr="none";return settings;}
    /// <summary>
    /// Items left "submitting" by an earlier close are settled from the manual print status, the
    /// same way SendRangeOperation settles them after a send.
    /// </summary>
    void ReconcileRange(RangeOperation op)
    {
        var open=op.Items.Where(x=>x.State=="submitting").ToArray();if(open.Length==0)return;
        foreach(var item in open)item.State=RangeItemState(manual.Status(item.Card));
        RangeJournal().Save(op);
    }
    /// <summary>
    /// A range item's state from the manual print status: "Submitting" or "Uncertain" is uncertain,
    /// so a send whose outcome is unknown is never put back to planned.
    /// </summary>
    static string RangeItemState(string? status)=>status=="Submitted"?"submitted":status is "Submitting" or "Uncertain"?"uncertain":"planned";
}
