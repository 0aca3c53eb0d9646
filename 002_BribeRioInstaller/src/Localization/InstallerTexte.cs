/*
 * Builds the installer's translation table once, from one embedded block of text in which each
 * line holds a key and its German, English and Russian texts separated by '|'. Lesen splits the
 * block into lines, drops headings and comment lines, trims every cell and stores the three texts
 * under the key. InstallerSprache.T looks a key up here and picks the column whose position
 * matches its language list ("de" first, "en" second, "ru" third), falling back to the German
 * column when the chosen cell is empty. Lines starting with '#' only group the keys and never
 * reach the table.
 */
namespace BribeRio.Installer.Localization;

/// <summary>Die Texte des Installers: je Zeile „Schlüssel | Deutsch | English | Русский“. {0}, {1} … sind Platzhalter.</summary>
internal static class InstallerTexte
{
    /// <summary>
    /// The table is filled by a static field initializer the first time the class is used. Zeilen
    /// is a const, so its text is fixed at compile time and is already there when Lesen runs,
    /// whatever order the field declarations have. Nothing writes to the dictionary after this
    /// point, so every lookup sees the same content for the whole run of the process. Each value is
    /// a three-element array in the order German, English, Russian. InstallerSprache's Sprachen
    /// array has the same order, so adding a fourth language needs a new column in every line, a
    /// longer array here and a new entry there.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Tabelle = Lesen(Zeilen);

    /// <summary>
    /// Turns the block into key/texts pairs in a single pass with no validation of the texts
    /// themselves. Worked example: the line "Dialog.Knopf.Ja | Ja | Yes | Да" splits into four
    /// parts, the key becomes "Dialog.Knopf.Ja" and the value becomes ["Ja", "Yes", "Да"]; with the
    /// language set to "en", InstallerSprache.T takes index 1 and returns "Yes". An empty input
    /// string gives one empty line, which has fewer than four parts, so the result is an empty
    /// table and every lookup falls back to the "‹key›" form.
    /// </summary>
    private static Dictionary<string, string[]> Lesen(string zeilen)
    {
        // Keys are compared ordinally, so case counts. "Lauf.Schritt.suchen" and
        // "Lauf.Fehler.Titel.sqlinstall" end in lower case and must be requested in exactly that
        // spelling; asking for "Lauf.Schritt.Suchen" misses, and InstallerSprache.T then returns
        // "‹Lauf.Schritt.Suchen›" instead of a text. The same holds for the lower-case code
        // suffixes such as "Verwaltung.Guard.Code.gesperrt" or
        // "Verwaltung.Schnittstelle.Code.laufzeit_fehlt", which must match the code string
        // exactly, underscores included.
        var tabelle = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Splitting only on '\n' leaves a trailing '\r' in the last cell when the source file has
        // Windows line endings. The Trim in the storing step removes it, so the Russian column
        // does not end in a stray carriage return. A line that has no line break at the end is
        // still read, because Split returns the text after the last separator as its own element.
        foreach (var zeile in zeilen.Split('\n'))
        {
            // Every '|' in a line counts as a separator, including one inside a text, since the
            // format has no escaping. A text containing '|' would therefore split into an extra
            // cell and shift the following columns. When a line has more than four parts, only the
            // first four are stored and the rest is silently dropped, so the row would show a
            // cut-off translation instead of raising an error.
            var teile = zeile.Split('|');
            // The part count is checked before the comment test. Blank lines and the '#' headings
            // have no '|' and already fail the count of four. The '#' test additionally drops a
            // commented-out row that still has all its separators, for example "# Dialog.Knopf.Ja
            // | Ja | Yes | Да". Leading spaces are ignored for this test, so an indented '#' still
            // counts as a comment. A row with only two or three texts is skipped entirely rather
            // than stored with missing columns, and its key then shows as "‹key›".
            if (teile.Length < 4 || zeile.TrimStart().StartsWith('#')) continue;
            // Every cell is trimmed, so the spaces around the separators never reach the texts,
            // and a cell holding only spaces becomes empty, which InstallerSprache.T answers with
            // the German text. A key that appears twice is overwritten by its later row rather
            // than rejected; the indexer assignment never throws on duplicates, so the last
            // definition in the block wins silently. Placeholders such as {0} stay in the stored
            // text and are filled in only by InstallerSprache.F, which formats with the culture of
            // the current language.
            tabelle[teile[0].Trim()] = [teile[1].Trim(), teile[2].Trim(), teile[3].Trim()];
        }
        // The table is returned as built; rows whose cells contain the same text in two languages,
        // such as "Details", are stored unchanged and not merged.
        return tabelle;
    }

    /// <summary>
    /// The raw string literal keeps every character verbatim, so quotes, braces and non-Latin
    /// letters need no escaping; because the closing quotes stand at the start of the line, no
    /// indentation is stripped from the rows. Placeholders follow composite formatting:
    /// InstallerSprache.F("Dienste.Transfer.VonMb", 12, 40) gives "12 of 40 MB" in English and "12
    /// von 40 MB" in German. A format item may carry a pattern, as in "Verwaltung.Recovery.Laedt",
    /// where 2.5 and 10 in German become "2,5 von 10,0 MB geladen". If the arguments do not fit the
    /// pattern, F catches the FormatException and returns the unformatted pattern.
    /// </summary>
    private const string Zeilen = """
# Allgemein
Allgemein.Kopf.Status.Ausstehend | ausstehend | pending | ожидает
Allgemein.Kopf.Status.Laeuft | läuft | running | выполняется
Allgemein.Kopf.Status.Fertig | fertig | done | готово
Allgemein.Kopf.Status.Fehler | Fehler | error | ошибка
Allgemein.Kopf.Status.Uebersprungen | übersprungen | skipped | пропущено
# Dialog
Dialog.Knopf.Abbrechen | Abbrechen | Cancel | Отмена
Dialog.Knopf.Details | Details | Details | Подробности
Dialog.Knopf.Ja | Ja | Yes | Да
Dialog.Knopf.Kopieren | Kopieren | Copy | Копировать
Dialog.Knopf.Kopiert | Kopiert | Copied | Скопировано
Dialog.Knopf.Nein | Nein | No | Нет
Dialog.Knopf.Ok | OK | OK | ОК
Dialog.Oeffnen.Fehler.Text | Das ließ sich nicht öffnen. Die Adresse steht unten zum Kopieren. | This could not be opened. The address is below to copy. | Не удалось открыть. Адрес ниже можно скопировать.
Dialog.Oeffnen.Fremd.Text | Der Installer läuft unter einem anderen Konto und öffnet deshalb nichts. Die Adresse steht unten zum Kopieren. | The installer runs under another account and therefore opens nothing. The address is below to copy. | Установщик работает под другой учётной записью и поэтому ничего не открывает. Адрес ниже можно скопировать.
Dialog.Oeffnen.Titel | Öffnen | Open | Открыть
# Dienste
Dienste.App.Installieren | wird installiert … | installing … | устанавливается …
Dienste.App.Laden | wird geladen … | downloading … | загружается …
Dienste.App.Vorbereiten | Download wird vorbereitet … | preparing download … | подготовка загрузки …
Dienste.Detail.Abgebrochen | abgebrochen | cancelled | отменено
Dienste.Detail.Angelegt | angelegt | created | создано
Dienste.Detail.Bereit | bereit | ready | готово
Dienste.Detail.BereitNeustart | bereit – Neustart empfohlen | ready – restart recommended | готово – рекомендуется перезагрузка
Dienste.Detail.ClaudeNicht | nicht eingerichtet | not set up | не настроено
Dienste.Detail.DatenbankDa | Datenbank ist schon da | database already exists | база данных уже есть
Dienste.Detail.Eingerichtet | eingerichtet | set up | настроено
Dienste.Detail.Geprueft | geprüft | checked | проверено
Dienste.Detail.Installiert | installiert | installed | установлено
Dienste.Detail.InstalliertNeustart | installiert – Neustart empfohlen | installed – restart recommended | установлено – рекомендуется перезагрузка
Dienste.Detail.NichtVerfuegbar | nicht verfügbar | not available | недоступно
Dienste.Detail.Uebersprungen | übersprungen: {0} | skipped: {0} | пропущено: {0}
Dienste.Detail.Vorab.Fertig | vorab geladen | downloaded in advance | загружено заранее
Dienste.Detail.Vorab.Mb | vorab {0} MB geladen | {0} MB downloaded in advance | заранее загружено {0} МБ
Dienste.Detail.Vorab.Prozent | vorab {0} % geladen | {0} % downloaded in advance | заранее загружено {0} %
Dienste.Detail.VorhandenerServer | vorhandener Server wird genutzt | using the existing server | используется имеющийся сервер
Dienste.Detail.WarVorhanden | war schon vorhanden | already existed | уже было
Dienste.Laufzeit.Installieren | {0} wird installiert … | installing {0} … | устанавливается {0} …
Dienste.Laufzeit.Laden | {0} wird geladen … | downloading {0} … | загружается {0} …
Dienste.Laufzeit.Fehlt | Fehlt: {0} | Missing: {0} | Отсутствует: {0}
Dienste.Phase.Entpacken | wird entpackt … | unpacking … | распаковка …
Dienste.Phase.Kopieren | Dateien werden kopiert … | copying files … | копирование файлов …
Dienste.Phase.Pruefen | wird geprüft … | checking … | проверка …
Dienste.Phase.Rollback | wird zurückgesetzt … | rolling back … | откат …
Dienste.Phase.Sichern | Sicherungskopie … | backing up … | резервная копия …
Dienste.Sql.Entpacken | Installationsdateien werden entpackt … | unpacking setup files … | распаковка установочных файлов …
Dienste.Sql.Vorbereiten | Installationsprogramm wird geladen … | downloading setup … | загрузка установщика …
Dienste.Transfer.Mb | {0} MB | {0} MB | {0} МБ
Dienste.Transfer.MbTempo | {0} MB · {1} | {0} MB · {1} | {0} МБ · {1}
Dienste.Transfer.Rest | noch {0} | {0} left | осталось {0}
Dienste.Transfer.VonMb | {0} von {1} MB | {0} of {1} MB | {0} из {1} МБ
Dienste.Transfer.VonMbTempo | {0} von {1} MB · {2} | {0} of {1} MB · {2} | {0} из {1} МБ · {2}
Dienste.Zeit.Minuten | {0} min | {0} min | {0} мин
Dienste.Zeit.Sekunden | {0} s | {0} s | {0} с
Dienste.Zeit.Stunden | {0} h | {0} h | {0} ч
# Start (die letzten vier Schlüssel gehören zum Hauptfenster und zur Startseite)
Start.Sql.Anmeldung.SqlLogin | SQL-Anmeldung | SQL login | Вход SQL
Start.Sql.Anmeldung.Windows | Windows-Anmeldung | Windows login | Вход Windows
Start.Sql.Neu | Neuen SQL Server einrichten | Set up a new SQL Server | Установить новый SQL Server
Start.Kachel.Komplett | Komplett: SQL Server, Datenbank und BribeRio | Complete: SQL Server, database and BribeRio | Полностью: SQL Server, база данных и BribeRio
Start.Kachel.Arbeitsplatz | Arbeitsplatz: nur BribeRio | Workstation: BribeRio only | Рабочее место: только BribeRio
Start.Was.Titel | Was wird gemacht? | What will be done? | Что будет сделано?
Start.Knopf.Einrichten | Einrichten | Set up | Установить
Start.Experte | Experteneinstellungen (SQL Server von Hand wählen) | Expert settings (choose SQL Server by hand) | Настройки для специалистов (выбрать SQL Server вручную)
# Lauf
Lauf.Titel | Einrichtung läuft | Setup running | Идёт установка
Lauf.Dauer.Minuten | {0} min | {0} min | {0} мин
Lauf.Dauer.Sekunden | {0} s | {0} s | {0} с
Lauf.Detail.Abgebrochen | abgebrochen | cancelled | отменено
Lauf.Detail.Angelegt | angelegt | created | создано
Lauf.Detail.Bereit | bereit | ready | готово
Lauf.Detail.BereitNeustart | bereit – Neustart empfohlen | ready – restart recommended | готово – рекомендуется перезагрузка
Lauf.Detail.DatenbankDa | Datenbank ist schon da | database already exists | база данных уже есть
Lauf.Detail.DownloadVorbereiten | Download wird vorbereitet … | preparing download … | подготовка загрузки …
Lauf.Detail.Eingerichtet | eingerichtet | set up | настроено
Lauf.Detail.Entpacken | wird entpackt … | unpacking … | распаковка …
Lauf.Detail.Fehlgeschlagen | fehlgeschlagen | failed | не удалось
Lauf.Detail.Gefunden | gefunden: {0} | found: {0} | найден: {0}
Lauf.Detail.GefundenMitDatenbank | gefunden: {0}, mit Datenbank | found: {0}, with database | найден: {0}, с базой данных
Lauf.Detail.Geprueft | geprüft | checked | проверено
Lauf.Detail.Installiert | installiert | installed | установлено
Lauf.Detail.InstalliertNeustart | installiert – Neustart empfohlen | installed – restart recommended | установлено – рекомендуется перезагрузка
Lauf.Detail.KeinerGefunden | keiner gefunden | none found | не найден
Lauf.Detail.Kopieren | Dateien werden kopiert … | copying files … | копирование файлов …
Lauf.Detail.Laedt | wird geladen … | downloading … | загружается …
Lauf.Detail.Laeuft | läuft … | running … | выполняется …
Lauf.Detail.Mb | {0} MB | {0} MB | {0} МБ
Lauf.Detail.MbGeladen | {0} MB geladen | {0} MB downloaded | загружено {0} МБ
Lauf.Detail.MbVonMb | {0} von {1} MB | {0} of {1} MB | {0} из {1} МБ
Lauf.Detail.NichtEingerichtet | nicht eingerichtet | not set up | не настроено
Lauf.Detail.NichtVerfuegbar | nicht verfügbar | not available | недоступно
Lauf.Detail.PaketInstallieren | {0} wird installiert … | installing {0} … | устанавливается {0} …
Lauf.Detail.PaketLaden | {0} wird geladen … | downloading {0} … | загружается {0} …
Lauf.Detail.Pruefen | wird geprüft … | checking … | проверка …
Lauf.Detail.Rollback | wird zurückgesetzt … | rolling back … | откат …
Lauf.Detail.SetupLaden | Installationsprogramm wird geladen … | downloading setup … | загрузка установщика …
Lauf.Detail.Sicherung | Sicherungskopie … | backing up … | резервная копия …
Lauf.Detail.SqlSetupLaeuft | SQL Server wird installiert – das dauert einige Minuten … | installing SQL Server – this takes a few minutes … | установка SQL Server – это займёт несколько минут …
Lauf.Detail.Uebersprungen | übersprungen | skipped | пропущено
Lauf.Detail.VorgemerktErsterStart | vorgemerkt – beim ersten Start | scheduled – at first start | запланировано – при первом запуске
Lauf.Detail.VorgemerktSpaeter | vorgemerkt – sobald angeboten | scheduled – once offered | запланировано – когда будет доступно
Lauf.Detail.VorhandenerServer | vorhandener Server wird genutzt | using the existing server | используется имеющийся сервер
Lauf.Detail.WarVorhanden | war schon vorhanden | already existed | уже было
Lauf.Detail.WirdInstalliert | wird installiert … | installing … | устанавливается …
Lauf.Fehler.Titel.suchen | SQL Server wurde nicht gefunden | SQL Server was not found | SQL Server не найден
Lauf.Fehler.Titel.sqlinstall | SQL Server ließ sich nicht installieren | SQL Server could not be installed | Не удалось установить SQL Server
Lauf.Fehler.Titel.dbanlegen | Die Datenbank ließ sich nicht anlegen | The database could not be created | Не удалось создать базу данных
Lauf.Fehler.Titel.speichern | Die Verbindung ließ sich nicht speichern | The connection could not be saved | Не удалось сохранить подключение
Lauf.Fehler.Titel.laufzeit | Die Laufzeitumgebung fehlt | The runtime is missing | Отсутствует среда выполнения
Lauf.Fehler.Titel.app | BribeRio ließ sich nicht installieren | BribeRio could not be installed | Не удалось установить BribeRio
Lauf.Fehler.Titel.verknuepfung | Die Verknüpfungen ließen sich nicht anlegen | The shortcuts could not be created | Не удалось создать ярлыки
Lauf.Fehler.Titel.claude | BribeRio für Claude ließ sich nicht einrichten | BribeRio for Claude could not be set up | Не удалось настроить BribeRio для Claude
Lauf.Fehler.Titel.unerwartet | Ein unerwarteter Fehler ist aufgetreten | An unexpected error occurred | Произошла непредвиденная ошибка
Lauf.Fehler.Abgebrochen.Ursache | Die Einrichtung wurde abgebrochen. | Setup was cancelled. | Установка была отменена.
Lauf.Fehler.Abgebrochen.Loesung | „Erneut versuchen“ setzt dort fort, wo sie stand. | “Try again” continues where it stopped. | «Повторить» продолжит с того же места.
Lauf.Fehler.AndereInstallation.Ursache | Gerade läuft eine andere Installation. | Another installation is running. | Сейчас выполняется другая установка.
Lauf.Fehler.AndereInstallation.Loesung | Warten, bis sie fertig ist, dann erneut versuchen. | Wait until it has finished, then try again. | Дождитесь её окончания и повторите.
Lauf.Fehler.DateiGesperrt.Ursache | Eine Datei ist von einem anderen Programm belegt. | A file is in use by another program. | Файл занят другой программой.
Lauf.Fehler.DateiGesperrt.Loesung | BribeRio und andere Programme schließen, dann erneut versuchen. | Close BribeRio and other programs, then try again. | Закройте BribeRio и другие программы и повторите.
Lauf.Fehler.DienstStartetNicht.Ursache | Der Dienst des SQL Servers startet nicht. | The SQL Server service does not start. | Служба SQL Server не запускается.
Lauf.Fehler.DienstStartetNicht.Loesung | Den Rechner neu starten, dann erneut versuchen. | Restart the computer, then try again. | Перезагрузите компьютер и повторите.
Lauf.Fehler.DownloadUnvollstaendig.Ursache | Der Download ist unvollständig oder beschädigt. | The download is incomplete or damaged. | Загрузка неполная или повреждена.
Lauf.Fehler.DownloadUnvollstaendig.Loesung | Die Internetverbindung prüfen und erneut versuchen. | Check the internet connection and try again. | Проверьте подключение к интернету и повторите.
Lauf.Fehler.InstanzBelegt.Ursache | Eine SQL-Server-Instanz mit diesem Namen gibt es schon. | A SQL Server instance with this name already exists. | Экземпляр SQL Server с таким именем уже есть.
Lauf.Fehler.InstanzBelegt.Loesung | In den Experteneinstellungen die vorhandene Instanz wählen. | Choose the existing instance in the expert settings. | Выберите имеющийся экземпляр в настройках для специалистов.
Lauf.Fehler.KeinInternet.Ursache | Es besteht keine Verbindung zum Internet. | There is no internet connection. | Нет подключения к интернету.
Lauf.Fehler.KeinInternet.Loesung | Die Verbindung herstellen und erneut versuchen. | Connect and try again. | Подключитесь и повторите.
Lauf.Fehler.NeustartAusstehend.Ursache | Windows wartet auf einen Neustart. | Windows is waiting for a restart. | Windows ожидает перезагрузки.
Lauf.Fehler.NeustartAusstehend.Loesung | Den Rechner neu starten und den Installer erneut öffnen. | Restart the computer and open the installer again. | Перезагрузите компьютер и снова откройте установщик.
Lauf.Fehler.Unbekannt.Ursache | Die Ursache ist unbekannt. | The cause is unknown. | Причина неизвестна.
Lauf.Fehler.Unbekannt.Loesung | Erneut versuchen; das Protokoll nennt Einzelheiten. | Try again; the log has details. | Повторите; подробности в журнале.
Lauf.Fehler.ZuWenigSpeicher.Ursache | Auf dem Laufwerk ist zu wenig Platz frei. | There is not enough free space on the drive. | На диске недостаточно свободного места.
Lauf.Fehler.ZuWenigSpeicher.Loesung | Platz schaffen und erneut versuchen. | Free up space and try again. | Освободите место и повторите.
Lauf.Fertig.Claude.ErsterStart | BribeRio für Claude wird beim ersten Start von BribeRio eingerichtet. | BribeRio for Claude is set up when BribeRio first starts. | BribeRio для Claude будет настроен при первом запуске BribeRio.
Lauf.Fertig.Claude.Nicht | BribeRio für Claude wurde nicht eingerichtet. | BribeRio for Claude was not set up. | BribeRio для Claude не настроен.
Lauf.Fertig.Claude.Spaeter | BribeRio für Claude wird eingerichtet, sobald es angeboten wird. | BribeRio for Claude is set up once it is offered. | BribeRio для Claude будет настроен, когда станет доступен.
Lauf.Fertig.Dauer.WenigerAlsEineMinute | Fertig in weniger als einer Minute. | Done in less than a minute. | Готово менее чем за минуту.
Lauf.Fertig.Dauer.Minuten.Eins | Fertig in {0} Minute. | Done in {0} minute. | Готово за {0} минуту.
Lauf.Fertig.Dauer.Minuten.Wenige | Fertig in {0} Minuten. | Done in {0} minutes. | Готово за {0} минуты.
Lauf.Fertig.Dauer.Minuten.Viele | Fertig in {0} Minuten. | Done in {0} minutes. | Готово за {0} минут.
Lauf.Knopf.Kopiert | Kopiert | Copied | Скопировано
Lauf.Knopf.Schliessen | Schließen | Close | Закрыть
Lauf.Protokoll.Editor | Im Editor öffnen | Open in editor | Открыть в редакторе
Lauf.Protokoll.KeineFehler | Keine Fehler im Protokoll. | No errors in the log. | В журнале нет ошибок.
Lauf.Protokoll.Kopieren | Kopieren | Copy | Копировать
Lauf.Protokoll.Leer | Das Protokoll ist leer. | The log is empty. | Журнал пуст.
Lauf.Protokoll.Neu | Neu laden | Reload | Обновить
Lauf.Protokoll.NurFehler | Nur Fehler | Errors only | Только ошибки
Lauf.Protokoll.Ordner | Im Ordner zeigen | Show in folder | Показать в папке
Lauf.Protokoll.Titel | Protokoll | Log | Журнал
Lauf.Protokoll.Zeilen | {0} Zeilen aus {1} | {0} lines from {1} | {0} строк из {1}
Lauf.Restzeit.WenigerAlsEineMinute | weniger als eine Minute | less than a minute | меньше минуты
Lauf.Restzeit.Minuten.Eins | noch {0} Minute | {0} minute left | осталась {0} минута
Lauf.Restzeit.Minuten.Wenige | noch {0} Minuten | {0} minutes left | осталось {0} минуты
Lauf.Restzeit.Minuten.Viele | noch {0} Minuten | {0} minutes left | осталось {0} минут
Lauf.Restzeit.Stunden.Eins | noch {0} Stunde | {0} hour left | остался {0} час
Lauf.Restzeit.Stunden.Wenige | noch {0} Stunden | {0} hours left | осталось {0} часа
Lauf.Restzeit.Stunden.Viele | noch {0} Stunden | {0} hours left | осталось {0} часов
Lauf.Schritt.suchen | SQL Server suchen | Find SQL Server | Поиск SQL Server
Lauf.Schritt.sqlinstall | SQL Server installieren | Install SQL Server | Установка SQL Server
Lauf.Schritt.dbanlegen | Datenbank anlegen | Create database | Создание базы данных
Lauf.Schritt.speichern | Verbindung speichern und prüfen | Save and test connection | Сохранение и проверка подключения
Lauf.Schritt.laufzeit | Laufzeitumgebung bereitstellen | Provide runtime | Подготовка среды выполнения
Lauf.Schritt.app | BribeRio herunterladen | Download BribeRio | Загрузка BribeRio
Lauf.Schritt.verknuepfung | Verknüpfungen anlegen | Create shortcuts | Создание ярлыков
Lauf.Schritt.claude | BribeRio für Claude einrichten | Set up BribeRio for Claude | Настройка BribeRio для Claude
Lauf.Status.Ausstehend | ausstehend | pending | ожидает
Lauf.Status.Laeuft | läuft | running | выполняется
Lauf.Status.Fertig | fertig | done | готово
Lauf.Status.Fehler | Fehler | error | ошибка
Lauf.Status.Uebersprungen | übersprungen | skipped | пропущено
Lauf.Transfer.Geladen | {0} MB geladen | {0} MB downloaded | загружено {0} МБ
Lauf.Transfer.GeladenMitTempo | {0} MB geladen · {1} MB/s | {0} MB downloaded · {1} MB/s | загружено {0} МБ · {1} МБ/с
Lauf.Transfer.VonCa | {0} von ca. {1} MB | {0} of about {1} MB | {0} из примерно {1} МБ
Lauf.Transfer.VonCaMitTempo | {0} von ca. {1} MB · {2} MB/s | {0} of about {1} MB · {2} MB/s | {0} из примерно {1} МБ · {2} МБ/с
# Verwaltung (Titel und Vorgang.Guard gehören zum Hauptfenster)
Verwaltung.Titel | Verwaltung | Management | Управление
Verwaltung.Vorgang.Guard | BribeRio Guard wird eingespielt … | Installing BribeRio Guard … | Установка BribeRio Guard …
Verwaltung.Vorgang.Recovery | BribeRio Recovery wird eingespielt … | Installing BribeRio Recovery … | Установка BribeRio Recovery …
Verwaltung.Vorgang.Schnittstelle | BribeRio Schnittstelle wird eingespielt … | Installing BribeRio Interface … | Установка BribeRio Interface …
Verwaltung.App.Abgebrochen | Abgebrochen. Es wurde nichts verändert. | Cancelled. Nothing was changed. | Отменено. Ничего не изменено.
Verwaltung.Claude.Pille.Eingerichtet | eingerichtet | set up | настроено
Verwaltung.Claude.Pille.KontoUnbekannt | Konto unbekannt | account unknown | учётная запись неизвестна
Verwaltung.Claude.Pille.NichtEingerichtet | nicht eingerichtet | not set up | не настроено
Verwaltung.Claude.Pille.NichtLesbar | nicht lesbar | not readable | не читается
Verwaltung.Claude.Pille.Unbekannt | unbekannt | unknown | неизвестно
Verwaltung.Claude.Pille.Update | Update {0} | update {0} | обновление {0}
Verwaltung.Claude.Pille.Vorgemerkt | vorgemerkt | scheduled | запланировано
Verwaltung.Claude.Status.Angemeldeter | der angemeldete Benutzer | the signed-in user | вошедший пользователь
Verwaltung.Claude.Status.ClaudeFehlt | Claude Desktop nicht gefunden | Claude Desktop not found | Claude Desktop не найден
Verwaltung.Claude.Status.Eingetragen | in Claude eingetragen | registered in Claude | добавлено в Claude
Verwaltung.Claude.Status.Installiert | installiert {0} | installed {0} | установлено {0}
Verwaltung.Claude.Status.KontoUnbekannt | Das angemeldete Windows-Konto ließ sich nicht ermitteln. | The signed-in Windows account could not be determined. | Не удалось определить вошедшую учётную запись Windows.
Verwaltung.Claude.Status.NichtEingetragen | nicht in Claude eingetragen | not registered in Claude | не добавлено в Claude
Verwaltung.Claude.Status.NichtImFeed | nicht im Angebot | not offered | не предлагается
Verwaltung.Claude.Status.NichtInstalliert | nicht installiert | not installed | не установлено
Verwaltung.Claude.Status.NichtLesbar | Stand für {0} hier nicht lesbar (Installer läuft als {1}) | state for {0} not readable here (installer runs as {1}) | состояние для {0} здесь не читается (установщик работает как {1})
Verwaltung.Claude.Status.Steuerung | Steuerung freigegeben | control allowed | управление разрешено
Verwaltung.Claude.Status.Unbekannt | Status unbekannt | state unknown | состояние неизвестно
Verwaltung.Claude.Status.Verfuegbar | verfügbar {0} | available {0} | доступно {0}
Verwaltung.Claude.Wunsch.Entfernen | entfernen | remove | удалить
Verwaltung.Claude.Wunsch.Erledigt | BribeRio erledigt es beim nächsten Start; danach Claude Desktop neu starten. | BribeRio does it at its next start; then restart Claude Desktop. | BribeRio выполнит это при следующем запуске; затем перезапустите Claude Desktop.
Verwaltung.Claude.Wunsch.MitSteuerung | einrichten, Claude darf steuern | set up, Claude may control | настроить, Claude может управлять
Verwaltung.Claude.Wunsch.NichtLesbar | (Ob BribeRio es schon erledigt hat, ist hier nicht lesbar.) | (Whether BribeRio has done it is not readable here.) | (Выполнил ли это BribeRio, здесь не видно.)
Verwaltung.Claude.Wunsch.Ohne | Vorgemerkt: {0}. | Scheduled: {0}. | Запланировано: {0}.
Verwaltung.Claude.Wunsch.OhneSteuerung | einrichten, ohne Steuerung | set up, without control | настроить без управления
Verwaltung.Claude.Wunsch.Seit | Vorgemerkt seit {0}: {1}. | Scheduled since {0}: {1}. | Запланировано с {0}: {1}.
Verwaltung.Claude.Zurueckgenommen | Vormerkung zurückgenommen. | Schedule withdrawn. | Планирование отменено.
Verwaltung.Claude.NichtZurueckgenommen | Nicht zurückgenommen | Not withdrawn | Не отменено
Verwaltung.Claude.NichtVorgemerkt | Nicht vorgemerkt | Not scheduled | Не запланировано
Verwaltung.Deinstallieren.Daten.Text | Daten in {0} behalten | Keep data in {0} | Сохранить данные в {0}
Verwaltung.Deinstallieren.Daten.Warnung | Alle Daten in {0} werden endgültig gelöscht. | All data in {0} will be deleted for good. | Все данные в {0} будут удалены безвозвратно.
Verwaltung.Deinstallieren.Details | Details | Details | Подробности
Verwaltung.Deinstallieren.Ergebnis.Erfolg | BribeRio wurde entfernt | BribeRio was removed | BribeRio удалён
Verwaltung.Deinstallieren.Ergebnis.Erfolg.Text | Alle gewählten Teile wurden entfernt. | All selected parts were removed. | Все выбранные части удалены.
Verwaltung.Deinstallieren.Ergebnis.Gescheitert | Die Deinstallation ist gescheitert | Uninstalling failed | Удаление не удалось
Verwaltung.Deinstallieren.Ergebnis.Gescheitert.Text | Ein notwendiger Schritt ging nicht. Die Details nennen ihn; „Wiederholen“ versucht es erneut. | A required step failed. The details name it; “Retry” tries again. | Необходимый шаг не выполнен. Подробности ниже; «Повторить» попробует снова.
Verwaltung.Deinstallieren.Ergebnis.Hinweise | BribeRio wurde entfernt, mit Hinweisen | BribeRio was removed, with notes | BribeRio удалён, с замечаниями
Verwaltung.Deinstallieren.Ergebnis.Hinweise.Text | Einige Teile ließen sich nicht entfernen; die Details nennen sie. | Some parts could not be removed; the details name them. | Некоторые части удалить не удалось; они указаны в подробностях.
Verwaltung.Deinstallieren.Ergebnis.Neustart | Der Rest wird beim nächsten Neustart gelöscht. | The rest is deleted at the next restart. | Остальное будет удалено при следующей перезагрузке.
Verwaltung.Deinstallieren.Knopf.Abbrechen | Abbrechen | Cancel | Отмена
Verwaltung.Deinstallieren.Knopf.Beenden | Beenden | Exit | Выйти
Verwaltung.Deinstallieren.Knopf.Deinstallieren | Deinstallieren | Uninstall | Удалить
Verwaltung.Deinstallieren.Knopf.Protokoll | Protokoll | Log | Журнал
Verwaltung.Deinstallieren.Knopf.Schliessen | Schließen | Close | Закрыть
Verwaltung.Deinstallieren.Knopf.Wiederholen | Wiederholen | Retry | Повторить
Verwaltung.Deinstallieren.Lauf.Warten | Bitte warten … | Please wait … | Пожалуйста, подождите …
Verwaltung.Deinstallieren.Programm.Text | BribeRio {0} entfernen | Remove BribeRio {0} | Удалить BribeRio {0}
Verwaltung.Deinstallieren.Programm.TextOhne | BribeRio entfernen | Remove BribeRio | Удалить BribeRio
Verwaltung.Deinstallieren.Schritt.Dienst | Dienst entfernen | Remove service | Удаление службы
Verwaltung.Deinstallieren.Schritt.beenden | BribeRio beenden | Close BribeRio | Закрытие BribeRio
Verwaltung.Deinstallieren.Schritt.programm | Programm löschen | Delete program | Удаление программы
Verwaltung.Deinstallieren.Schritt.verknuepfungen | Verknüpfungen löschen | Delete shortcuts | Удаление ярлыков
Verwaltung.Deinstallieren.Schritt.eintrag | Eintrag in Apps & Features löschen | Delete Apps & Features entry | Удаление записи в «Приложения»
Verwaltung.Deinstallieren.Schritt.schnittstelle | Schnittstelle abbauen | Remove interface | Удаление интерфейса
Verwaltung.Deinstallieren.Schritt.sql | SQL-Server-Instanz entfernen | Remove SQL Server instance | Удаление экземпляра SQL Server
Verwaltung.Deinstallieren.Schritt.daten | Daten löschen | Delete data | Удаление данных
Verwaltung.Deinstallieren.Schritt.installer | Installer löschen | Delete installer | Удаление установщика
Verwaltung.Deinstallieren.Schritt.registry | Registry aufräumen | Clean up registry | Очистка реестра
Verwaltung.Deinstallieren.Sql.Keiner | Keine eigene SQL-Server-Instanz gefunden | No own SQL Server instance found | Собственный экземпляр SQL Server не найден
Verwaltung.Deinstallieren.Sql.Text | SQL-Server-Instanz {0} entfernen | Remove SQL Server instance {0} | Удалить экземпляр SQL Server {0}
Verwaltung.Deinstallieren.Sql.SetupFehlt | SQL-Server-Setup nicht gefunden ({0}). | SQL Server setup not found ({0}). | Программа установки SQL Server не найдена ({0}).
Verwaltung.Deinstallieren.Sql.Exitcode | SQL-Server-Setup: Exitcode {0} ({1}) | SQL Server setup: exit code {0} ({1}) | Программа установки SQL Server: код завершения {0} ({1})
Verwaltung.Deinstallieren.Stand.Fehler | Fehler | error | ошибка
Verwaltung.Deinstallieren.Stand.Fertig | erledigt | done | готово
Verwaltung.Deinstallieren.Stand.Laeuft | läuft … | running … | выполняется …
Verwaltung.Deinstallieren.Stand.Neustart | beim Neustart | at restart | при перезагрузке
Verwaltung.Deinstallieren.Stand.Offen | offen | pending | ожидает
Verwaltung.Deinstallieren.Stand.Uebersprungen | nichts zu tun | nothing to do | нечего делать
Verwaltung.Deinstallieren.Titel | BribeRio deinstallieren | Uninstall BribeRio | Удаление BribeRio
Verwaltung.Deinstallieren.Titel.Fertig | Deinstallation beendet | Uninstall finished | Удаление завершено
Verwaltung.Deinstallieren.Titel.Laeuft | Deinstallation läuft … | Uninstalling … | Идёт удаление …
Verwaltung.Frueher.Frage.Knopf | {0} installieren | Install {0} | Установить {0}
Verwaltung.Frueher.Frage.Text | Version {0} statt der installierten {1} einspielen? | Install version {0} instead of the installed {1}? | Установить версию {0} вместо установленной {1}?
Verwaltung.Frueher.Frage.Titel | Frühere Version einspielen | Install an earlier version | Установить более раннюю версию
Verwaltung.Gefahr.Frage.Knopf | Endgültig entfernen | Remove for good | Удалить навсегда
Verwaltung.Gefahr.Frage.Text | Die SQL-Server-Instanz {0} wird mit allen Datenbanken darin entfernt. Das lässt sich nicht rückgängig machen. | The SQL Server instance {0} is removed with all its databases. This cannot be undone. | Экземпляр SQL Server {0} будет удалён со всеми базами данных. Это нельзя отменить.
Verwaltung.Gefahr.Frage.Titel | {0} entfernen? | Remove {0}? | Удалить {0}?
Verwaltung.Reparieren.Frage.Ersatz | Installiert ist {0}; eingespielt wird {1}. | {0} is installed; {1} will be installed. | Установлена {0}; будет установлена {1}.
Verwaltung.Reparieren.Frage.Knopf | Reparieren | Repair | Восстановить
Verwaltung.Reparieren.Frage.Text | BribeRio {0} wird neu eingespielt. Ihre Daten bleiben erhalten. | BribeRio {0} is installed again. Your data is kept. | BribeRio {0} будет установлен заново. Ваши данные сохранятся.
Verwaltung.Reparieren.Frage.Titel | BribeRio reparieren | Repair BribeRio | Восстановление BribeRio
Verwaltung.Zeit.Am | am {0} | on {0} | {0}
Verwaltung.Zeit.GeradeEben | gerade eben | just now | только что
Verwaltung.Zeit.Nie | nie | never | никогда
Verwaltung.Zeit.VorMinuten | vor {0} min | {0} min ago | {0} мин назад
Verwaltung.Zeit.VorStunden | vor {0} h | {0} h ago | {0} ч назад
# Guard, Recovery, Schnittstelle
Verwaltung.Guard.Fehler | BribeRio Guard: Fehler | BribeRio Guard: error | BribeRio Guard: ошибка
Verwaltung.Guard.Fassung.Unbekannt | Fassung unbekannt | version unknown | версия неизвестна
Verwaltung.Guard.FehltNoch.Titel | BribeRio Guard wird noch nicht angeboten | BribeRio Guard is not offered yet | BribeRio Guard пока не предлагается
Verwaltung.Guard.FehltNoch.Text | Der Update-Dienst bietet es noch nicht an. Später erneut versuchen. | The update service does not offer it yet. Try again later. | Служба обновлений пока не предлагает его. Повторите позже.
Verwaltung.Guard.Offline.Text | Der Update-Dienst ist nicht erreichbar. | The update service cannot be reached. | Служба обновлений недоступна.
Verwaltung.Guard.Frage.Titel | BribeRio Guard entfernen? | Remove BribeRio Guard? | Удалить BribeRio Guard?
Verwaltung.Guard.Frage.Text | Der Ordner {0} wird gelöscht. | The folder {0} will be deleted. | Папка {0} будет удалена.
Verwaltung.Guard.Knopf.Entfernen | Entfernen | Remove | Удалить
Verwaltung.Guard.Knopf.Aktualisieren | Auf {0} aktualisieren | Update to {0} | Обновить до {0}
Verwaltung.Guard.Hinweis.Abgelehnt | Das Angebot wurde abgelehnt: {0} | The offer was rejected: {0} | Предложение отклонено: {0}
Verwaltung.Guard.Hinweis.Laeuft | BribeRio Guard läuft gerade. | BribeRio Guard is running. | BribeRio Guard сейчас запущен.
Verwaltung.Guard.Laeuft.Titel | BribeRio Guard läuft | BribeRio Guard is running | BribeRio Guard запущен
Verwaltung.Guard.NichtGestartet.Titel | BribeRio Guard wurde nicht gestartet | BribeRio Guard was not started | BribeRio Guard не запущен
Verwaltung.Guard.NichtGestartet.Fremd | Der Installer läuft unter einem anderen Konto ({0}). Bitte selbst starten. | The installer runs under another account ({0}). Please start it yourself. | Установщик работает под другой учётной записью ({0}). Запустите самостоятельно.
Verwaltung.Guard.Ok.Installiert | {0} ist installiert | {0} is installed | {0} установлен
Verwaltung.Guard.Ok.Installiert.Text | Verknüpfung auf dem Desktop und im Startmenü. | Shortcut on the desktop and in the Start menu. | Ярлык на рабочем столе и в меню «Пуск».
Verwaltung.Guard.Ok.Aktualisiert | {0} ist aktualisiert | {0} is updated | {0} обновлён
Verwaltung.Guard.Ok.Aktualisiert.Text | Die neue Fassung gilt ab dem nächsten Start. | The new version applies from the next start. | Новая версия действует со следующего запуска.
Verwaltung.Guard.Ok.Entfernt | BribeRio Guard wurde entfernt | BribeRio Guard was removed | BribeRio Guard удалён
Verwaltung.Guard.Ok.Entfernt.Text | Programm und Verknüpfung sind gelöscht. | Program and shortcut are deleted. | Программа и ярлык удалены.
Verwaltung.Guard.Ok.Gestartet | BribeRio Guard wurde gestartet | BribeRio Guard was started | BribeRio Guard запущен
Verwaltung.Guard.Ok.Gestartet.Text | Das Fenster öffnet sich gleich. | The window opens in a moment. | Окно сейчас откроется.
Verwaltung.Guard.Pille.NichtInstalliert | nicht installiert | not installed | не установлено
Verwaltung.Guard.Pille.Update | Update | update | обновление
Verwaltung.Guard.Pille.WirdGeprueft | wird geprüft | checking | проверка
Verwaltung.Guard.SchonAktuell | {0} ist schon aktuell. | {0} is already up to date. | {0} уже актуален.
Verwaltung.Guard.Status.Aktuell | Fassung {0}, aktuell | version {0}, up to date | версия {0}, актуальна
Verwaltung.Guard.Status.Angebot | Nicht installiert – angeboten: {0} ({1}) | Not installed – offered: {0} ({1}) | Не установлено – доступно: {0} ({1})
Verwaltung.Guard.Status.FehltNoch | Nicht installiert – noch nicht angeboten | Not installed – not offered yet | Не установлено – пока не предлагается
Verwaltung.Guard.Status.Fragt | Angebot wird abgefragt … | Checking the offer … | Проверка предложения …
Verwaltung.Guard.Status.Installiert | Fassung {0} | version {0} | версия {0}
Verwaltung.Guard.Status.NichtInstalliert | Nicht installiert | Not installed | Не установлено
Verwaltung.Guard.Status.Offline | Nicht installiert – Update-Dienst nicht erreichbar | Not installed – update service unreachable | Не установлено – служба обновлений недоступна
Verwaltung.Guard.Status.Update | Fassung {0} – {1} ist verfügbar | version {0} – {1} is available | версия {0} – доступна {1}
Verwaltung.Guard.Status.WirdGeprueft | Wird geprüft … | Checking … | Проверка …
Verwaltung.Guard.Vorgang.Entfernen | BribeRio Guard wird entfernt … | Removing BribeRio Guard … | Удаление BribeRio Guard …
Verwaltung.Guard.Grund.fremde_adresse | Die Adresse gehört nicht zum Update-Dienst. | The address does not belong to the update service. | Адрес не принадлежит службе обновлений.
Verwaltung.Guard.Grund.inhalt | Der Inhalt ist nicht lesbar. | The content is not readable. | Содержимое не читается.
Verwaltung.Guard.Grund.ohne_pruefsumme | Die Prüfsumme fehlt. | The checksum is missing. | Отсутствует контрольная сумма.
Verwaltung.Guard.Grund.signatur | Die Signatur passt nicht. | The signature does not match. | Подпись не совпадает.
Verwaltung.Guard.Code.aktualisiert | aktualisiert | updated | обновлено
Verwaltung.Guard.Code.entfernt | entfernt | removed | удалено
Verwaltung.Guard.Code.fremde_adresse | Die Adresse gehört nicht zum Update-Dienst. | The address does not belong to the update service. | Адрес не принадлежит службе обновлений.
Verwaltung.Guard.Code.gesperrt | Ein anderer Vorgang ersetzt gerade Dateien. Bitte gleich erneut versuchen. | Another operation is replacing files. Please try again shortly. | Другая операция заменяет файлы. Повторите чуть позже.
Verwaltung.Guard.Code.gestartet | gestartet | started | запущено
Verwaltung.Guard.Code.installiert | installiert | installed | установлено
Verwaltung.Guard.Code.kein_angebot | Der Update-Dienst bietet nichts an. | The update service offers nothing. | Служба обновлений ничего не предлагает.
Verwaltung.Guard.Code.laden_fehlgeschlagen | Das Paket ließ sich nicht laden. | The package could not be downloaded. | Не удалось загрузить пакет.
Verwaltung.Guard.Code.laeuft | BribeRio Guard läuft. Bitte erst schließen. | BribeRio Guard is running. Please close it first. | BribeRio Guard запущен. Сначала закройте его.
Verwaltung.Guard.Code.nicht_gestartet | Das Programm ließ sich nicht starten. | The program could not be started. | Не удалось запустить программу.
Verwaltung.Guard.Code.ohne_pruefsumme | Das Angebot hat keine Prüfsumme. | The offer has no checksum. | У предложения нет контрольной суммы.
Verwaltung.Guard.Code.ordner_belegt | Der Ordner ist noch belegt. | The folder is still in use. | Папка ещё занята.
Verwaltung.Guard.Code.paket_ungueltig | Das Paket ist unvollständig. | The package is incomplete. | Пакет неполный.
Verwaltung.Guard.Code.programm_fehlt | Das Programm fehlt im Ordner. | The program is missing from the folder. | Программа отсутствует в папке.
Verwaltung.Guard.Code.pruefsumme_falsch | Die Prüfsumme des Pakets passt nicht. | The package checksum does not match. | Контрольная сумма пакета не совпадает.
Verwaltung.Guard.Code.schon_aktuell | schon aktuell | already up to date | уже актуально
Verwaltung.Guard.Code.teilweise | Nur teilweise erledigt; die Details nennen den Rest. | Only partly done; the details name the rest. | Выполнено частично; остальное указано в подробностях.
Verwaltung.Recovery.Fehler | BribeRio Recovery: Fehler | BribeRio Recovery: error | BribeRio Recovery: ошибка
Verwaltung.Recovery.Fassung.Unbekannt | Fassung unbekannt | version unknown | версия неизвестна
Verwaltung.Recovery.FehltNoch.Titel | BribeRio Recovery wird noch nicht angeboten | BribeRio Recovery is not offered yet | BribeRio Recovery пока не предлагается
Verwaltung.Recovery.FehltNoch.Text | Der Update-Dienst bietet es noch nicht an. Später erneut versuchen. | The update service does not offer it yet. Try again later. | Служба обновлений пока не предлагает его. Повторите позже.
Verwaltung.Recovery.Offline.Text | Der Update-Dienst ist nicht erreichbar. | The update service cannot be reached. | Служба обновлений недоступна.
Verwaltung.Recovery.Frage.Titel | BribeRio Recovery entfernen? | Remove BribeRio Recovery? | Удалить BribeRio Recovery?
Verwaltung.Recovery.Frage.Text | Der Ordner {0} wird gelöscht. | The folder {0} will be deleted. | Папка {0} будет удалена.
Verwaltung.Recovery.Knopf.Entfernen | Entfernen | Remove | Удалить
Verwaltung.Recovery.Knopf.Aktualisieren | Auf {0} aktualisieren | Update to {0} | Обновить до {0}
Verwaltung.Recovery.Hinweis.Abgelehnt | Das Angebot wurde abgelehnt: {0} | The offer was rejected: {0} | Предложение отклонено: {0}
Verwaltung.Recovery.Hinweis.Laeuft | BribeRio Recovery läuft gerade. | BribeRio Recovery is running. | BribeRio Recovery сейчас запущен.
Verwaltung.Recovery.Laeuft.Titel | BribeRio Recovery läuft | BribeRio Recovery is running | BribeRio Recovery запущен
Verwaltung.Recovery.NichtGestartet.Titel | BribeRio Recovery wurde nicht gestartet | BribeRio Recovery was not started | BribeRio Recovery не запущен
Verwaltung.Recovery.NichtGestartet.Fremd | Der Installer läuft unter einem anderen Konto ({0}). Bitte selbst starten. | The installer runs under another account ({0}). Please start it yourself. | Установщик работает под другой учётной записью ({0}). Запустите самостоятельно.
Verwaltung.Recovery.Ok.Installiert | {0} ist installiert | {0} is installed | {0} установлен
Verwaltung.Recovery.Ok.Installiert.Text | Verknüpfung auf dem Desktop und im Startmenü. | Shortcut on the desktop and in the Start menu. | Ярлык на рабочем столе и в меню «Пуск».
Verwaltung.Recovery.Ok.Aktualisiert | {0} ist aktualisiert | {0} is updated | {0} обновлён
Verwaltung.Recovery.Ok.Aktualisiert.Text | Die neue Fassung gilt ab dem nächsten Start. | The new version applies from the next start. | Новая версия действует со следующего запуска.
Verwaltung.Recovery.Ok.Entfernt | BribeRio Recovery wurde entfernt | BribeRio Recovery was removed | BribeRio Recovery удалён
Verwaltung.Recovery.Ok.Entfernt.Text | Programm und Verknüpfung sind gelöscht. | Program and shortcut are deleted. | Программа и ярлык удалены.
Verwaltung.Recovery.Ok.Gestartet | BribeRio Recovery wurde gestartet | BribeRio Recovery was started | BribeRio Recovery запущен
Verwaltung.Recovery.Ok.Gestartet.Text | Das Fenster öffnet sich gleich. | The window opens in a moment. | Окно сейчас откроется.
Verwaltung.Recovery.Pille.NichtInstalliert | nicht installiert | not installed | не установлено
Verwaltung.Recovery.Pille.Update | Update | update | обновление
Verwaltung.Recovery.Pille.WirdGeprueft | wird geprüft | checking | проверка
Verwaltung.Recovery.SchonAktuell | {0} ist schon aktuell. | {0} is already up to date. | {0} уже актуален.
Verwaltung.Recovery.Status.Aktuell | Fassung {0}, aktuell | version {0}, up to date | версия {0}, актуальна
Verwaltung.Recovery.Status.Angebot | Nicht installiert – angeboten: {0} ({1}) | Not installed – offered: {0} ({1}) | Не установлено – доступно: {0} ({1})
Verwaltung.Recovery.Status.FehltNoch | Nicht installiert – noch nicht angeboten | Not installed – not offered yet | Не установлено – пока не предлагается
Verwaltung.Recovery.Status.Fragt | Angebot wird abgefragt … | Checking the offer … | Проверка предложения …
Verwaltung.Recovery.Status.Installiert | Fassung {0} | version {0} | версия {0}
Verwaltung.Recovery.Status.NichtInstalliert | Nicht installiert | Not installed | Не установлено
Verwaltung.Recovery.Status.Offline | Nicht installiert – Update-Dienst nicht erreichbar | Not installed – update service unreachable | Не установлено – служба обновлений недоступна
Verwaltung.Recovery.Status.Update | Fassung {0} – {1} ist verfügbar | version {0} – {1} is available | версия {0} – доступна {1}
Verwaltung.Recovery.Status.WirdGeprueft | Wird geprüft … | Checking … | Проверка …
Verwaltung.Recovery.Vorgang.Entfernen | BribeRio Recovery wird entfernt … | Removing BribeRio Recovery … | Удаление BribeRio Recovery …
Verwaltung.Recovery.Grund.fremde_adresse | Die Adresse gehört nicht zum Update-Dienst. | The address does not belong to the update service. | Адрес не принадлежит службе обновлений.
Verwaltung.Recovery.Grund.inhalt | Der Inhalt ist nicht lesbar. | The content is not readable. | Содержимое не читается.
Verwaltung.Recovery.Grund.ohne_pruefsumme | Die Prüfsumme fehlt. | The checksum is missing. | Отсутствует контрольная сумма.
Verwaltung.Recovery.Grund.signatur | Die Signatur passt nicht. | The signature does not match. | Подпись не совпадает.
Verwaltung.Recovery.Code.aktualisiert | aktualisiert | updated | обновлено
Verwaltung.Recovery.Code.entfernt | entfernt | removed | удалено
Verwaltung.Recovery.Code.fremde_adresse | Die Adresse gehört nicht zum Update-Dienst. | The address does not belong to the update service. | Адрес не принадлежит службе обновлений.
Verwaltung.Recovery.Code.gesperrt | Ein anderer Vorgang ersetzt gerade Dateien. Bitte gleich erneut versuchen. | Another operation is replacing files. Please try again shortly. | Другая операция заменяет файлы. Повторите чуть позже.
Verwaltung.Recovery.Code.gestartet | gestartet | started | запущено
Verwaltung.Recovery.Code.installiert | installiert | installed | установлено
Verwaltung.Recovery.Code.kein_angebot | Der Update-Dienst bietet nichts an. | The update service offers nothing. | Служба обновлений ничего не предлагает.
Verwaltung.Recovery.Code.laden_fehlgeschlagen | Das Paket ließ sich nicht laden. | The package could not be downloaded. | Не удалось загрузить пакет.
Verwaltung.Recovery.Code.laeuft | BribeRio Recovery läuft. Bitte erst schließen. | BribeRio Recovery is running. Please close it first. | BribeRio Recovery запущен. Сначала закройте его.
Verwaltung.Recovery.Code.nicht_gestartet | Das Programm ließ sich nicht starten. | The program could not be started. | Не удалось запустить программу.
Verwaltung.Recovery.Code.ohne_pruefsumme | Das Angebot hat keine Prüfsumme. | The offer has no checksum. | У предложения нет контрольной суммы.
Verwaltung.Recovery.Code.ordner_belegt | Der Ordner ist noch belegt. | The folder is still in use. | Папка ещё занята.
Verwaltung.Recovery.Code.paket_ungueltig | Das Paket ist unvollständig. | The package is incomplete. | Пакет неполный.
Verwaltung.Recovery.Code.programm_fehlt | Das Programm fehlt im Ordner. | The program is missing from the folder. | Программа отсутствует в папке.
Verwaltung.Recovery.Code.pruefsumme_falsch | Die Prüfsumme des Pakets passt nicht. | The package checksum does not match. | Контрольная сумма пакета не совпадает.
Verwaltung.Recovery.Code.schon_aktuell | schon aktuell | already up to date | уже актуально
Verwaltung.Recovery.Code.teilweise | Nur teilweise erledigt; die Details nennen den Rest. | Only partly done; the details name the rest. | Выполнено частично; остальное указано в подробностях.
Verwaltung.Recovery.Code.daten_bleiben | Die Daten im tragbaren Ordner bleiben erhalten. | The data in the portable folder is kept. | Данные в переносной папке сохранены.
Verwaltung.Recovery.Entpackt | wird entpackt … | unpacking … | распаковка …
Verwaltung.Recovery.Fragt | Angebot wird abgefragt … | Checking the offer … | Проверка предложения …
Verwaltung.Recovery.Laedt | {0:0.0} von {1:0.0} MB geladen | {0:0.0} of {1:0.0} MB downloaded | загружено {0:0.0} из {1:0.0} МБ
Verwaltung.Recovery.Prueft | wird geprüft … | checking … | проверка …
Verwaltung.Recovery.Status.InstalliertOhneFeed | Fassung {0} – Angebot nicht abrufbar | version {0} – offer not available | версия {0} – предложение недоступно
Verwaltung.Recovery.Vorgang.Aktualisieren | {0} wird aktualisiert | Updating {0} | Обновление {0}
Verwaltung.Recovery.Vorgang.Installieren | {0} wird installiert | Installing {0} | Установка {0}
Verwaltung.Guard.Kontextmenue | Mit BribeRio Guard prüfen | Scan with BribeRio Guard | Проверить с BribeRio Guard
Verwaltung.Schnittstelle.Titel | BribeRio Schnittstelle | BribeRio Interface | BribeRio Interface
Verwaltung.Schnittstelle.Fehler | BribeRio Schnittstelle: Fehler | BribeRio Interface: error | BribeRio Interface: ошибка
Verwaltung.Schnittstelle.Laedt | Das Paket wird geladen und eingespielt … | Downloading and installing the package … | Пакет загружается и устанавливается …
Verwaltung.Schnittstelle.Ok.Gestartet | Die Einrichtung wurde geöffnet. | Setup was opened. | Настройка открыта.
Verwaltung.Schnittstelle.Ok.Installiert | BribeRio Schnittstelle ist installiert | BribeRio Interface is installed | BribeRio Interface установлен
Verwaltung.Schnittstelle.Ok.Installiert.Text | Die Einrichtung öffnet sich zum Abschluss. | Setup opens to finish. | Для завершения откроется настройка.
Verwaltung.Schnittstelle.Pille.Angehalten | angehalten | stopped | остановлен
Verwaltung.Schnittstelle.Pille.Laeuft | läuft | running | работает
Verwaltung.Schnittstelle.Pille.NichtEingerichtet | nicht eingerichtet | not set up | не настроен
Verwaltung.Schnittstelle.Pille.NichtInstalliert | nicht installiert | not installed | не установлен
Verwaltung.Schnittstelle.Pille.ProgrammFehlt | Programm fehlt | program missing | нет программы
Verwaltung.Schnittstelle.Pille.WirdGeprueft | wird geprüft | checking | проверка
Verwaltung.Schnittstelle.Status.Angebot | Nicht installiert – angeboten: {0} | Not installed – offered: {0} | Не установлен – доступно: {0}
Verwaltung.Schnittstelle.Status.Angehalten | Fassung {0} – der Dienst ist angehalten | version {0} – the service is stopped | версия {0} – служба остановлена
Verwaltung.Schnittstelle.Status.KeinAngebot | Nicht installiert – nicht angeboten | Not installed – not offered | Не установлен – не предлагается
Verwaltung.Schnittstelle.Status.Laeuft | Fassung {0} – der Dienst läuft | version {0} – the service is running | версия {0} – служба работает
Verwaltung.Schnittstelle.Status.NichtEingerichtet | Fassung {0} in {1} – noch nicht eingerichtet | version {0} in {1} – not set up yet | версия {0} в {1} – ещё не настроена
Verwaltung.Schnittstelle.Status.ProgrammFehlt | Das Programm fehlt in {0}. | The program is missing in {0}. | Программа отсутствует в {0}.
Verwaltung.Schnittstelle.Status.WirdGeprueft | Wird geprüft … | Checking … | Проверка …
Verwaltung.Schnittstelle.Code.laufzeit_fehlt | Die ASP.NET Core Runtime 10 fehlt. Bitte zuerst installieren. | The ASP.NET Core Runtime 10 is missing. Please install it first. | Отсутствует ASP.NET Core Runtime 10. Сначала установите её.
Verwaltung.Schnittstelle.Code.installiert | installiert | installed | установлено
Verwaltung.Schnittstelle.Code.gestartet | gestartet | started | запущено
Verwaltung.Schnittstelle.Code.entfernt | entfernt | removed | удалено
Verwaltung.Schnittstelle.Code.kein_angebot | Der Update-Dienst bietet die Schnittstelle nicht an. | The update service does not offer the interface. | Служба обновлений не предлагает интерфейс.
Verwaltung.Schnittstelle.Code.fremde_adresse | Die Adresse gehört nicht zum Update-Dienst. | The address does not belong to the update service. | Адрес не принадлежит службе обновлений.
Verwaltung.Schnittstelle.Code.ohne_pruefsumme | Das Angebot hat keine Prüfsumme. | The offer has no checksum. | У предложения нет контрольной суммы.
Verwaltung.Schnittstelle.Code.pruefsumme_falsch | Die Prüfsumme des Pakets passt nicht. | The package checksum does not match. | Контрольная сумма пакета не совпадает.
Verwaltung.Schnittstelle.Code.laden_fehlgeschlagen | Das Paket ließ sich nicht laden. | The package could not be downloaded. | Не удалось загрузить пакет.
Verwaltung.Schnittstelle.Code.paket_ungueltig | Das Paket ist unvollständig. | The package is incomplete. | Пакет неполный.
Verwaltung.Schnittstelle.Code.schon_installiert | Diese Fassung ist schon installiert. | This version is already installed. | Эта версия уже установлена.
Verwaltung.Schnittstelle.Code.gesperrt | Ein anderer Vorgang ersetzt gerade Dateien. Bitte gleich erneut versuchen. | Another operation is replacing files. Please try again shortly. | Другая операция заменяет файлы. Повторите чуть позже.
Verwaltung.Schnittstelle.Code.ordner_belegt | Der Ordner ist noch belegt. | The folder is still in use. | Папка ещё занята.
Verwaltung.Schnittstelle.Code.einrichtung_fehlt | Die Einrichtung fehlt oder startet nicht. | Setup is missing or does not start. | Настройка отсутствует или не запускается.
Verwaltung.Schnittstelle.Code.dienst_laeuft_noch | Der Dienst ließ sich nicht anhalten. | The service could not be stopped. | Не удалось остановить службу.
Verwaltung.Schnittstelle.Code.teilweise | Nur teilweise erledigt; die Details nennen den Rest. | Only partly done; the details name the rest. | Выполнено частично; остальное указано в подробностях.
# Einrichtung: Vorprüfung, Experten-Karte, Lauf- und Fertig-Seite
Start.Pruefung.Kopf.Ok | Systemprüfung: alles bereit | System check: all ready | Проверка системы: всё готово
Start.Pruefung.Kopf.Hinweis | Systemprüfung: bereit, mit Hinweisen | System check: ready, with notes | Проверка системы: готово, с замечаниями
Start.Pruefung.Kopf.Blocker | Systemprüfung: so kann die Einrichtung nicht starten | System check: setup cannot start like this | Проверка системы: установка так не может начаться
Start.Pruefung.Laeuft | BribeRio läuft ({0}) und belegt den Programmordner. | BribeRio is running ({0}) and holds the program folder. | BribeRio запущен ({0}) и занимает папку программы.
Start.Pruefung.LaeuftNicht | BribeRio läuft nicht. | BribeRio is not running. | BribeRio не запущен.
Start.Pruefung.Speicherplatz | {0} – {1} MB frei | {0} – {1} MB free | {0} – свободно {1} МБ
Start.Pruefung.Speicherplatz.Ziel | Die Einrichtung lädt etwa {0} MB. | Setup downloads about {0} MB. | Установка загружает около {0} МБ.
Start.Pruefung.Arbeitsspeicher | Arbeitsspeicher: {0} MB | Memory: {0} MB | Оперативная память: {0} МБ
Start.Pruefung.KeinNeustart | Kein Neustart ausstehend. | No restart pending. | Перезагрузка не ожидается.
Start.Pruefung.Server | {0}-Dienst erreichbar | {0} service reachable | Служба {0} доступна
Start.Pruefung.ServerNicht | {0}-Dienst nicht erreichbar | {0} service not reachable | Служба {0} недоступна
Start.Pruefung.Benutzer | Eingerichtet wird als {0}. | Setting up as {0}. | Установка от имени {0}.
Start.Was.Menge | Etwa {0} MB werden geladen; die Einrichtung dauert {1}–{2} Minuten. | About {0} MB are downloaded; setup takes {1}–{2} minutes. | Загружается около {0} МБ; установка займёт {1}–{2} минут.
Start.Was.SqlLizenz | Die Einrichtung installiert Microsoft SQL Server Express; mit dem Start gelten dessen Lizenzbedingungen (hier lesen). | Setup installs Microsoft SQL Server Express; starting it accepts its license terms (read them here). | Установка устанавливает Microsoft SQL Server Express; запуск означает согласие с его лицензионными условиями (прочитать здесь).
Start.Sql.Instanz | SQL-Server-Instanz | SQL Server instance | Экземпляр SQL Server
Start.Sql.Datenbank | Datenbank | Database | База данных
Start.Sql.Datenbank.Fehler | Dieser Name ist als Datenbankname nicht zulässig. | This name is not allowed as a database name. | Это имя недопустимо для базы данных.
Start.Sql.Anmeldung | Anmeldung | Sign-in | Вход
Start.Sql.Benutzer | Benutzer | User | Пользователь
Start.Sql.Kennwort | Kennwort | Password | Пароль
Lauf.Knopf.Erneut | Erneut versuchen | Try again | Повторить
Lauf.Knopf.Starten | BribeRio starten | Start BribeRio | Запустить BribeRio
Lauf.Fertig.Neustart | Zum Abschluss bitte den Rechner neu starten. | To finish, please restart the computer. | Для завершения перезагрузите компьютер.
# Verwaltung: Knöpfe, Claude, App-Karte und Deinstallation
Verwaltung.Guard.Knopf.Installieren | Installieren | Install | Установить
Verwaltung.Guard.Knopf.Starten | Starten | Start | Запустить
Verwaltung.Recovery.Knopf.Installieren | Installieren | Install | Установить
Verwaltung.Recovery.Knopf.Starten | Starten | Start | Запустить
Verwaltung.Schnittstelle.Knopf.Installieren | Schnittstelle installieren | Install interface | Установить интерфейс
Verwaltung.Schnittstelle.Knopf.Einrichten | Schnittstelle einrichten | Set up interface | Настроить интерфейс
Verwaltung.Schnittstelle.Knopf.Entfernen | Schnittstelle entfernen | Remove interface | Удалить интерфейс
Verwaltung.Schnittstelle.Frage.Titel | BribeRio Schnittstelle entfernen? | Remove BribeRio Interface? | Удалить BribeRio Interface?
Verwaltung.Schnittstelle.Frage.Text | Der Dienst wird entfernt, die Ordner {0} und {1} werden gelöscht. | The service is removed, the folders {0} and {1} are deleted. | Служба будет удалена, папки {0} и {1} будут удалены.
Verwaltung.Schnittstelle.Vorgang.Entfernen | BribeRio Schnittstelle wird entfernt … | Removing BribeRio Interface … | Удаление BribeRio Interface …
Verwaltung.Schnittstelle.Ok.Entfernt | BribeRio Schnittstelle wurde entfernt | BribeRio Interface was removed | BribeRio Interface удалён
Verwaltung.Schnittstelle.Ok.Entfernt.Text | Dienst, Programm und Einstellungen sind gelöscht. | Service, program and settings are deleted. | Служба, программа и настройки удалены.
Dienste.Verbindung.Fehler | Die gespeicherte Verbindung funktioniert nicht. | The saved connection does not work. | Сохранённое подключение не работает.
Dienste.Verbindung.NichtLesbar | Die Verbindung wurde geschrieben, ist aber nicht lesbar. | The connection was written but cannot be read. | Подключение записано, но не читается.
Dienste.Verbindung.NichtGespeichert | Die Verbindung konnte nicht gespeichert werden: {0} | The connection could not be saved: {0} | Не удалось сохранить подключение: {0}
Verwaltung.Claude.Titel | BribeRio für Claude | BribeRio for Claude | BribeRio для Claude
Verwaltung.Claude.Knopf.Steuerung | Claude darf BribeRio steuern | Claude may control BribeRio | Claude может управлять BribeRio
Verwaltung.Claude.Knopf.Einrichten | Einrichten vormerken | Schedule set-up | Запланировать настройку
Verwaltung.Claude.Knopf.Entfernen | Entfernen vormerken | Schedule removal | Запланировать удаление
Verwaltung.Claude.Knopf.Zuruecknehmen | Vormerkung zurücknehmen | Withdraw schedule | Отменить планирование
Verwaltung.App.Knopf.Aktualisieren | Aktualisieren auf | Update to | Обновить до
Verwaltung.App.Vorgang | BribeRio wird eingespielt … | Installing BribeRio … | Установка BribeRio …
Verwaltung.App.Ok | BribeRio {0} ist installiert | BribeRio {0} is installed | BribeRio {0} установлен
Verwaltung.App.Abgefragt | Angebot abgefragt: {0} | Offer checked: {0} | Предложение проверено: {0}
""";
}
