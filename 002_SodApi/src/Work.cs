//
// SodApi layer 8d - Work for other mods.
//
using BepInEx;
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine.SceneManagement;

namespace SodApi
{
    /// <summary>
    /// Messages for the work feature, each a LocalizedText holding an English text and a Russian
    /// one. Numbered placeholders are filled by position, so the Russian text keeps the same
    /// indices even where its word order differs, as in ShiftPaid.
    /// </summary>
    internal static class WorkText
    {
        /// <summary>
        /// Builds each entry from the English text plus an array of (language name, text) pairs,
        /// with only the Russian pair given here.
        /// </summary>
        private static LocalizedText T(string en, string ru) =>
            new LocalizedText(en, new[] { ("Russian", ru) });

        internal static readonly LocalizedText Worker = T("Worker", "Работник");
        internal static readonly LocalizedText OutOfTime = T("Out of time", "Не успели");
        internal static readonly LocalizedText NotHired = T("They won't hire you.", "Вас не берут.");
        internal static readonly LocalizedText NoWorkplace = T("No workplace for this job nearby.", "Рядом нет места для этой работы.");
        /// <summary>
        /// Takes three positional arguments, {0} to {2}, and both texts use all three.
        /// </summary>
        internal static readonly LocalizedText HiredAt = T("Hired: {0} at {1}. Shift {2}. You have the keys and the staff rooms are open to you.",
                                    "Вас взяли: {0}, {1}. Смена {2}. Ключи у вас, служебные помещения открыты.");
        internal static readonly LocalizedText Quit = T("You quit your job.", "Вы уволились.");
        internal static readonly LocalizedText Fired = T("You were fired for missing shifts.", "Вас уволили за прогулы.");
        internal static readonly LocalizedText NotNow = T("Your shift is {0}.", "Ваша смена {0}.");
        internal static readonly LocalizedText NotAtWork = T("Clock in at your workplace.", "Отметиться можно только на работе.");
        internal static readonly LocalizedText ShiftOn = T("Shift started.", "Смена началась.");
        internal static readonly LocalizedText Late = T("Shift started. You're late.", "Смена началась. Вы опоздали.");
        /// <summary>
        /// Three arguments; in the Russian text {2} follows its own label instead of coming before
        /// the word for tasks, but the index is unchanged.
        /// </summary>
        internal static readonly LocalizedText ShiftPaid = T("Shift over: {0} cr for {1} h and {2} tasks.", "Смена окончена: {0} кр. за {1} ч и заданий: {2}.");
        internal static readonly LocalizedText ShiftOver = T("Your shift is over.", "Ваша смена закончилась.");
        internal static readonly LocalizedText TaskPaid = T("{0}: +{1} cr", "{0}: +{1} кр.");
        internal static readonly LocalizedText Promoted = T("Promoted: {0}", "Повышение: {0}");
        /// <summary>
        /// Two arguments, shown as {0} of {1} in both languages.
        /// </summary>
        internal static readonly LocalizedText Missed = T("You missed your shift ({0} of {1}).", "Вы пропустили смену ({0} из {1}).");
        internal static readonly LocalizedText TaskPaidFast = T("{0}: +{1} cr, +{2} for speed", "{0}: +{1} кр., +{2} за скорость");
        /// <summary>
        /// The only entry with a named placeholder, {boss}, instead of a number, so an index-based
        /// format call such as string.Format would not fill it and would throw.
        /// </summary>
        internal static readonly LocalizedText Report = T("Report to {boss}.", "Отчитайтесь: {boss}.");
        internal static readonly LocalizedText ReportLine = T("It's done.", "Готово.");
        internal static readonly LocalizedText ReportReply = T("Good. Keep it up.", "Хорошо. Так держать.");
        internal static readonly LocalizedText NoBreak = T("No break now.", "Перерыв сейчас нельзя.");
        internal static readonly LocalizedText BreakOn = T("Break: {0} minutes.", "Перерыв: {0} мин.");
        internal static readonly LocalizedText SlipSubject = T("Payslip", "Расчётный листок");
        /// <summary>
        /// The same text in both languages: just two arguments joined by a comma.
        /// </summary>
        internal static readonly LocalizedText SlipHead = T("{0}, {1}.", "{0}, {1}.");
        /// <summary>
        /// The payslip lines from SlipHours to SlipTotal each take their own numbered arguments,
        /// except SlipLate, which takes none.
        /// </summary>
        internal static readonly LocalizedText SlipHours = T("Hours: {0} h, {1} cr", "Часы: {0} ч, {1} кр.");
        internal static readonly LocalizedText SlipLate = T("Late: hourly pay reduced", "Опоздание: почасовая оплата снижена");
        internal static readonly LocalizedText SlipOvertime = T("Overtime: {0} h, {1} cr", "Сверхурочные: {0} ч, {1} кр.");
        internal static readonly LocalizedText SlipTasks = T("Tasks: {0}, {1} cr", "Задания: {0}, {1} кр.");
        internal static readonly LocalizedText SlipQuota = T("Quota bonus: {0} cr", "Премия за план: {0} кр.");
        internal static readonly LocalizedText SlipTotal = T("Total: {0} cr", "Итого: {0} кр.");
    }

    /// <summary>
    /// Registers the work feature as a kit module; Init only hands off to WorkEngine.Init, where
    /// the setup lives.
    /// </summary>
    internal sealed class WorkKitModule : IKitModule
    {
        /// <summary>
        /// A fixed ordering value for this module among the kit's modules.
        /// </summary>
        public int Order => 53;
        public void Init() => WorkEngine.Init();
    }

}
