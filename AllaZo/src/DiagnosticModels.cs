/*
 * Describes diagnostic codes with fixed user-facing title and action texts, derives a code from a
 * job's state, manual status, decision and reason, and masks printer names before they are shown.
 * DiagnosticEvent holds one diagnostic record, and its Valid checks the id, source, code, optional
 * identifiers, counters and a time window. Client records are checked by building a
 * DiagnosticEvent tagged "extension" and reusing its Valid. A batch adds checks on the device, the
 * batch size and unique ids. DiagnosticJournalStatus carries the journal's availability and
 * counts.
 */
using System.Text.Json.Serialization;

namespace AllaZo;

public static class DiagnosticCatalog {
    /// <summary>
    /// These keys are the only codes IsKnown accepts, so a code added here becomes valid for
    /// events, batches and For at once. The "unknown" key must stay, because For falls back to it.
    /// </summary>
    private static readonly Dictionary<string,(string Title,string Action)> Entries=new(){
        ["license_required"]=("Подписка не подтверждена","Откройте настройки → Подписка и оплата. Уже оплаченный срок повторно оплачивать не нужно."),["starting"]=("Программа запускается","Дождитесь готовности программы; очередь расширения сохраняется."),["ready"]=("Программа готова","Можно продолжать обычную работу."),["updating"]=("Идёт обновление программы","Дождитесь перезапуска; новые задания останутся в очереди."),["waiting_printer"]=("Ожидание принтера","Проверьте питание, USB, бумагу и выбранный принтер."),["printer_unavailable"]=("Принтер недоступен","Проверьте питание, USB, бумагу и очередь Windows."),["printer_restored"]=("Готовность принтера восстановлена","Проверьте сохранённые пропуски отдельно; неизвестные задания не повторяются."),["storage_error"]=("Ошибка сохранения данных","Проверьте свободное место и права доступа; сохраните отчёт поддержки."),["settings_error"]=("Ошибка чтения параметров печати","Проверьте настройки; подготовьте отчёт поддержки."),["internal_error"]=("Внутренняя ошибка программы","Передайте код ошибки и ZIP поддержки; не повторяйте неизвестную печать."),
        ["status_unknown"]=("Программа ответила ошибкой без уточнения причины","Откройте программу и сохраните ZIP поддержки; причина пока не установлена."),["connection_unavailable"]=("Связь с локальной программой не установлена","Проверьте, что программа запущена. Это не доказывает её закрытие или зависание."),["connection_lost"]=("Связь с локальной программой потеряна","Проверьте окно программы; расширение сохраняет очередь."),["connection_restored"]=("Связь с локальной программой восстановлена","Проверьте пропуски; неизвестные задания не повторяйте без сверки."),["request_timeout"]=("Не получен ответ локальной программы вовремя","Проверьте программу и очередь Windows; результат отправки может быть неизвестен."),["pairing_rejected"]=("Код локальной связи не принят","Проверьте код YLV1 этого компьютера. Серверный ключ YOL1 — другой."),["protocol_error"]=("Ответ локальной программы не распознан","Проверьте версии обеих частей и подготовьте отчёт поддержки."),
        ["request_rejected"]=("Задание отклонено программой","Откройте карантин и сохраните отчёт; автоматического повтора нет."),["request_conflict"]=("Обнаружен конфликт задания","Не повторяйте автоматически; подготовьте отчёт поддержки."),["request_failed"]=("Запрос к программе не выполнен","Проверьте состояние программы и сохраните отчёт поддержки."),["queue_full"]=("Очередь заполнена","Разберите сохранённые задания и проверьте доступность программы."),["queue_error"]=("Ошибка сохранения очереди","Проверьте диск и подготовьте отчёт; защитную историю не удаляйте."),
        ["automatic_off"]=("Автопечать выключена","Если нужна автопечать новых заданий, включите её явно."),["waiting_extension"]=("Ожидание связи с расширением","Проверьте браузер, включённое расширение и локальный код связи."),["manual_operation"]=("Выполняется ручная операция","Закройте окно после завершения; включённый режим сохранён."),["range_printing"]=("Печатается диапазон","Дождитесь окончания или остановите диапазон; уже переданные задания могут выйти."),["setup"]=("Открыт мастер подключения","Завершите или закройте мастер; выбранный режим автопечати сохранится."),["settings_pending"]=("Есть несохранённые параметры","Сохраните параметры или верните прежние значения."),
        ["unknown_result"]=("Результат печати неизвестен","Проверьте бумагу и очередь Windows; автоматически не повторяйте."),["safety_paused"]=("Защитная остановка печати","Проверьте причину и очередь; продолжайте только после сверки."),["job_accepted"]=("Задание сохранено","Ожидайте отправки; это ещё не подтверждение печати."),["job_submitted"]=("Задание передано драйверу","Ответ драйвера не подтверждает физический выход бумаги."),["job_held"]=("Задание не отправлено, требуется проверка","Откройте «Требуют внимания» и проверьте товар и ячейку."),["job_expired"]=("Задание просрочено и закрыто без печати","Действий не требуется. Новые задания обрабатываются автоматически."),["job_repeat"]=("Повтор товара и ячейки","Вторая этикетка автоматически не создаётся; используйте явный повтор при необходимости."),
        ["job_superseded"]=("Есть более новая ячейка товара","Проверьте последнюю ячейку; старую этикетку не печатайте."),["job_no_cell"]=("Номер ячейки не получен","Проверьте страницу Ozon. По отсутствующим данным нельзя создать этикетку."),["job_not_confirmed"]=("Приёмка не подтверждена доступными данными","Проверьте результат операции в Ozon; не подтверждайте её повторно вслепую."),["no_cell"]=("Номер ячейки не получен","Проверьте страницу Ozon; событие без карточки не является сохранённым заданием."),["not_confirmed"]=("Приёмка не подтверждена доступными данными","Проверьте результат операции в Ozon."),["operator_not_needed"]=("Оператор решил: этикетка не нужна","Решение сохранено отдельно от ответа драйвера."),["operator_paper_exists"]=("Оператор подтвердил: этикетка уже есть","Решение не меняет неизвестный результат драйвера."),
        ["shutdown"]=("Программа штатно завершается","После следующего запуска проверьте готовность и сохранённые пропуски."),["startup_failed"]=("Запуск программы не завершён","Передайте код ошибки и безопасный журнал поддержки."),["diagnostics_unavailable"]=("Журнал диагностики недоступен","Печать не останавливается только из-за диагностического журнала; проверьте диск."),["recovered"]=("Связь с программой восстановлена","Проверьте пропуски; неизвестные задания не повторяйте автоматически."),["incompatible_client"]=("Расширение несовместимо с программой","Обновите обе части согласованным комплектом и проверьте связь."),
        ["invalid_request"]=("Запрос отклонён из-за неверного формата","Проверьте версии обеих частей и сохраните отчёт поддержки."),["card_conflict"]=("Идентификатор задания имеет другое содержимое","Автоматически не повторяйте; сохраните отчёт поддержки."),["job_submitting"]=("Задание отправляется принтеру","Дождитесь результата; не отправляйте второй экземпляр автоматически."),["diagnostics_loss"]=("Клиент сообщил о пропущенных записях диагностики","Счётчик относится к журналу, а не к товарам. Полнота истории не гарантирована."),
        ["unknown"]=("Причина пока не определена","Сохраните отчёт поддержки; не делайте вывод о печати по отсутствию отчёта.")};
    /// <summary>
    /// True only when the value exactly equals some title or action in the catalog, using
    /// case-sensitive == comparison; null or text with any extra character returns false. Each call
    /// scans every entry.
    /// </summary>
    public static bool IsSafeText(string value)=>value is not null&&Entries.Values.Any(v=>v.Title==value||v.Action==value);
    /// <summary>
    /// The null check comes first because Dictionary.ContainsKey throws on a null key. The default
    /// comparer is ordinal and case-sensitive, so "Ready" is not known.
    /// </summary>
    public static bool IsKnown(string code)=>code is not null&&Entries.ContainsKey(code);
    /// <summary>
    /// The parameter is reassigned inside the first argument, and arguments are evaluated left to
    /// right, so both Entries lookups use the replaced key. An unknown or null code therefore gets
    /// the "unknown" entry instead of throwing KeyNotFoundException.
    /// </summary>
    public static DiagnosticDescription For(string code)=>new(code=IsKnown(code)?code:"unknown",Entries[code].Title,Entries[code].Action);
    /// <summary>
    /// The order of the checks sets the priority: uncertain, then submitting, then submitted, then
    /// the decision, then the reason text, then held or dismissed, and finally job_accepted. For
    /// example, manual "Submitted" with decision "repeat" yields job_submitted. Manual values are
    /// compared in PascalCase and state values in lowercase, both case-sensitively.
    /// </summary>
    public static string Classify(string state,string manual,string decision,string reason=null){
     if(manual=="Uncertain"||state=="uncertain")return"unknown_result";
     if(manual=="Submitting"||state=="submitting")return"job_submitting";
     if(manual=="Submitted"||state=="submitted")return"job_submitted";
     if(decision=="repeat")return"job_repeat";
     if(decision=="older")return"job_superseded";
     // A null reason skips every reason check. These two checks match the text anywhere in the
     // reason, ignoring case, and the expiry text wins if both appear.
     if(reason?.Contains("Истекло",StringComparison.OrdinalIgnoreCase)==true)return"job_expired";if(reason?.Contains("более нов",StringComparison.OrdinalIgnoreCase)==true||reason?.Contains("перемещён",StringComparison.OrdinalIgnoreCase)==true)return"job_superseded";
     // StartsWith, unlike the checks above, matches only at the beginning of the reason.
     if(reason?.StartsWith("Принтер недоступен",StringComparison.OrdinalIgnoreCase)==true)return"waiting_printer";
     if(reason?.StartsWith("Автопечать была выключена",StringComparison.OrdinalIgnoreCase)==true)return"automatic_off";
     // Any other state, including null, that reaches this point falls through to job_accepted.
     if(state=="held"||state=="dismissed")return"job_held";
     return"job_accepted";}
    /// <summary>
    /// Null gives the "not selected" text. Otherwise the name is replaced when it is longer than
    /// 160 characters, when PrinterPolicy rejects it, or when the case-insensitive regex finds a
    /// listed keyword, a 32-character hex run, a run of 40 or more word or hyphen characters, or 8
    /// or more digits. For example, "Printer 12345678" is hidden. Any other name is returned
    /// unchanged.
    /// </summary>
    public static string SafePrinter(string value)=>value is null?"Не выбран":value.Length>160||!PrinterPolicy.IsSupportedPrinter(value)||System.Text.RegularExpressions.Regex.IsMatch(value,@"YOL1|YLV1|Bearer|token|password|secret|credential|authorization|cookie|[a-f0-9]{32}|[A-Za-z0-9_-]{40,}|\d{8,}",System.Text.RegularExpressions.RegexOptions.IgnoreCase)?"Имя принтера скрыто":value;
}
/// <summary>
/// The defaults give a fresh "D"-format Guid id, the current UTC time for both timestamps, source
/// "program" and code "unknown", so a default-constructed event passes Valid.
/// </summary>
public sealed record DiagnosticEvent{public string Id{get;init;}=Guid.NewGuid().ToString();public DateTimeOffset At{get;init;}=DateTimeOffset.UtcNow;public DateTimeOffset ReceivedAt{get;init;}=DateTimeOffset.UtcNow;public string Source{get;init;}="program";public string Code{get;init;}="unknown";public string Device{get;init;}public int? QueueCount{get;init;}public string LabelId{get;init;}public string Cell{get;init;}public string ErrorId{get;init;}public int? HttpStatus{get;init;}public int? DiagnosticLost{get;init;}
 /// <summary>
 /// A "D" Guid is 36 characters with hyphens and no braces. Cell allows an optional fixed prefix
 /// with 1–6 digits and an optional hyphen plus 1–6 digits, so "12-345" passes and "1234567" fails;
 /// the other form takes 1–6 digits not starting with zero. ErrorId must be exactly 12 lowercase
 /// hex characters. Both timestamps must fall between 365 days ago and 5 minutes ahead, measured at
 /// call time, so an event that passes now can fail once it is a year old.
 /// </summary>
 public bool Valid()=>Guid.TryParseExact(Id,"D",out _)&&Source is"program"or"extension"or"api"&&DiagnosticCatalog.IsKnown(Code)&&(Device is null||Guid.TryParseExact(Device,"D",out _))&&(LabelId is null||Guid.TryParseExact(LabelId,"D",out _))&&(Cell is null||System.Text.RegularExpressions.Regex.IsMatch(Cell,@"^(?:(?:КГТ-)?\d{1,6}(?:-\d{1,6})?|П-[1-9][0-9]{0,5})$"))&&(ErrorId is null||System.Text.RegularExpressions.Regex.IsMatch(ErrorId,"^[a-f0-9]{12}$"))&&(QueueCount is null or >=0 and <=1000000)&&(HttpStatus is null or >=0 and <=599)&&(DiagnosticLost is null or >=0 and <=1000000000)&&At>=DateTimeOffset.UtcNow.AddDays(-365)&&At<=DateTimeOffset.UtcNow.AddMinutes(5)&&ReceivedAt>=DateTimeOffset.UtcNow.AddDays(-365)&&ReceivedAt<=DateTimeOffset.UtcNow.AddMinutes(5);
}
public sealed class DiagnosticClientRecord {
 /// <summary>
 /// With these defaults a fresh record fails Valid: an empty Id is not a Guid, an empty Code is
 /// unknown, and the default ObservedAt lies outside the time window.
 /// </summary>
 public string Id {get;set;}=""; public string Code {get;set;}=""; public DateTimeOffset ObservedAt {get;set;} public int? QueueCount {get;set;} public int? HttpStatus {get;set;} public string ErrorId {get;set;}
 /// <summary>
 /// ObservedAt becomes At, while ReceivedAt takes the current time. Device, LabelId, Cell and
 /// DiagnosticLost stay null, so only the copied fields are constrained.
 /// </summary>
 public bool Valid() => new DiagnosticEvent {Id=Id,At=ObservedAt,Source="extension",Code=Code,QueueCount=QueueCount,HttpStatus=HttpStatus,ErrorId=ErrorId}.Valid();
}
public sealed class DiagnosticClientBatch {
 /// <summary>
 /// DiagnosticLost is reported once per batch, not per record.
 /// </summary>
 public string Device {get;set;}=""; public DiagnosticClientRecord[] Events {get;set;}=Array.Empty<DiagnosticClientRecord>(); public int? DiagnosticLost {get;set;}
 /// <summary>
 /// The null checks come before Length and before each Valid call, so a null array or a null
 /// element returns false instead of throwing. Both an empty array and more than 20 events fail.
 /// Ids are compared ordinally, so three events where two share an Id give 2 distinct against a
 /// length of 3, which returns false.
 /// </summary>
 public bool Valid() => Guid.TryParseExact(Device,"D",out _) && Events is not null && Events.Length is >=1 and <=20 && Events.All(x=>x is not null && x.Valid()) && Events.Select(x=>x.Id).Distinct().Count()==Events.Length && (DiagnosticLost is null || DiagnosticLost is >=0 and <=1000000000);
}
/// <summary>
/// A positional record with no checks of its own; Dropped is a long while the other counts are int.
/// </summary>
public sealed record DiagnosticJournalStatus(bool Available,long Dropped,int Retained,int ReadErrors);
