/*
 * Holds the Ukrainian interface strings and maps launcher snapshots and errors to the text the
 * user sees.
 */
using Launcher.Core;

namespace Launcher.Desktop;

public static class UiText
{
	public const string Title = "Запускач PRODUCT-001", Game = "Tetris", Description = "Складайте лінії, керуйте падінням фігур і вдосконалюйте свій результат.";
	public const string Installed = "Встановлена версія", Available = "Доступна версія", Notes = "Що нового", NoNotes = "Примітки до випуску поки недоступні.";
	public const string Check = "Перевірити оновлення", CheckHint = "Перевірити наявність нової версії та застосувати оновлення, коли це можливо", Remove = "Видалити гру", RemoveHint = "Видалити файли гри з цього комп’ютера", Cancel = "Скасувати";
	public const string RemoveTitle = "Видалити гру?", RemoveMessage = "Файли гри буде видалено з цього комп’ютера. Ваші налаштування та ігрові рекорди буде збережено.", ConfirmRemove = "Видалити";
	/// <summary>
	/// Wait labels the primary button both while the app is closing and when neither launch nor
	/// install is possible.
	/// </summary>
	public const string Install = "Встановити", Retry = "Повторити", Play = "Грати", Running = "У грі", Wait = "Зачекайте", Closing = "Безпечне завершення роботи…", Starting = "Ініціалізація запускача…";
	public const string Config = "Адресу джерела оновлень не налаштовано. Встановлена гра доступна офлайн.", StartupError = "Не вдалося відкрити сховище запускача. Перевірте доступ до папки та запустіть застосунок знову.", AlreadyOpen = "Запускач уже відкрито. Перейдіть до наявного вікна.", Unexpected = "Не вдалося виконати дію. Спробуйте ще раз.";
	/// <summary>
	/// Missing is shown in place of any absent version.
	/// </summary>
	public const string Missing = "—", LauncherVersion = "Версія запускача", Progress = "Перебіг операції";

	/// <summary>
	/// Active operations are described first, and the download and install wording depends on
	/// whether a version is already installed. When idle, the checks run in this order: running
	/// game, corrupt installation, unknown game state unless recovery is required, ready, not
	/// installed, and otherwise the starting text. For example, a Corrupt installation with an
	/// Unknown game state shows the repair message.
	/// </summary>
	internal static string Status(LauncherSnapshot state) => state.Operation switch
	{
		LauncherOperation.Initializing => Starting, LauncherOperation.Recovering => "Перевірка встановлених файлів",
		LauncherOperation.Checking => "Перевірка оновлень",
		LauncherOperation.Downloading => state.InstalledVersion is null ? "Завантаження гри" : "Завантаження оновлення",
		LauncherOperation.Verifying => "Перевірка цілісності",
		LauncherOperation.Installing => state.InstalledVersion is null ? "Встановлення гри" : "Встановлення оновлення",
		LauncherOperation.Launching => "Запуск гри", LauncherOperation.Uninstalling => "Видалення гри",
		_ => state.Game == GameStatus.Running ? "Гру запущено" : state.Installation == InstallationStatus.Corrupt ? "Встановлення потребує відновлення" : state.Game == GameStatus.Unknown && state.Installation != InstallationStatus.RecoveryRequired ? "Стан процесу гри невідомий" : state.Installation == InstallationStatus.Ready ? "Гра готова до запуску" : state.Installation == InstallationStatus.NotInstalled ? "Гру ще не встановлено" : Starting
	};

	/// <summary>
	/// Each error maps to one message, except that size and checksum mismatches share a message.
	/// Any unlisted value falls back to Unexpected, which the view model also shows for exceptions.
	/// </summary>
	internal static string Error(LauncherError error) => error switch
	{
		LauncherError.NetworkUnavailable => "Джерело оновлень недоступне. Перевірте підключення до інтернету.", LauncherError.ManifestTimeout => "Джерело оновлень не відповіло вчасно. Спробуйте ще раз.",
		LauncherError.InvalidManifest => "Джерело повернуло некоректні відомості про випуск.",
		LauncherError.DownloadFailed => "Завантаження перервано або сервер не відповів вчасно. Спробуйте ще раз.",
		LauncherError.SizeMismatch or LauncherError.ChecksumMismatch => "Пакет пошкоджено або він не відповідає даним випуску.",
		LauncherError.UnsafeArchive => "Пакет не пройшов перевірку безпеки.",
		LauncherError.DiskSpace => "Недостатньо вільного місця на диску.", LauncherError.FileSystem => "Не вдалося отримати доступ до файлів. Перевірте права доступу та стан диска.",
		LauncherError.InvalidInstallation => "Файли гри відсутні або пошкоджені. Якщо доступне видалення, видаліть гру та встановіть її знову.",
		LauncherError.GameRunning => "Спочатку закрийте гру.", LauncherError.GameRunningUntracked => "Не вдалося перевірити процес гри. Закрийте гру та повторіть дію.",
		LauncherError.Conflict => "Інша операція ще триває. Спробуйте після її завершення.", LauncherError.LaunchFailed => "Не вдалося запустити гру.",
		LauncherError.Cancelled => "Операцію скасовано.", LauncherError.CleanupFailed => "Не всі тимчасові або застарілі файли вдалося прибрати. Запускач повторить очищення.",
		_ => Unexpected
	};
}
