/*
 * Fills five caller-supplied dictionaries so that one normalized English key leads to a display
 * string in each language column. Build installs the array, puts a fresh empty dictionary in every
 * slot, then runs the Seed methods in a fixed order. Each Seed method is only a run of Add calls.
 * Add derives the key with UiTranslation.Normalize and writes all five columns in one step,
 * passing only the English text through EnglishMenuLabel. The static _tables field is the only
 * shared state, so Add depends on Build having set it, and a later Add with an equal key replaces
 * the earlier row in every column.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GalriBex.UI.Core;

namespace DalvoRo.Modules.Localization
{
    /// <summary>
    /// Row-by-row catalog of UI text. Column 0 is English, then Russian,
    /// Ukrainian, French and German.
    /// </summary>
    internal static class LocalizationCatalog
    {
        /// <summary>
        /// Holds the array passed to Build, indexed by language column, and stays null until Build
        /// runs, so an Add before that throws NullReferenceException. It is the caller's own array,
        /// not a copy, so the dictionaries Build places in its slots are the ones the caller reads
        /// once seeding ends.
        /// </summary>
        private static Dictionary<string, string>[] _tables;

        /// <summary>
        /// Rebuilds the whole catalog from scratch. The array needs at least five slots, because
        /// Add writes indexes 0 to 4; with fewer, the first Add throws IndexOutOfRangeException.
        /// Slots past the fifth get empty dictionaries that no Add fills. A null argument fails at
        /// tables.Length after the field has been set to null. Calling Build again discards every
        /// earlier dictionary, so the catalog is replaced rather than merged.
        /// </summary>
        internal static void Build(Dictionary<string, string>[] tables)
        {
            // The field is set before the loop because Add reads only the field. It therefore sees
            // the same array whose slots the loop is about to replace.
            _tables = tables;
            // Every slot gets a new dictionary, whatever it held before. The 1400 is only an
            // initial capacity, so a table still grows if the seeds add more keys than that. No
            // comparer is passed, so lookups use the default ordinal, case-sensitive string
            // equality, and any folding of case or spacing is left to UiTranslation.Normalize.
            for (int index = 0; index < tables.Length; index++)
                tables[index] = new Dictionary<string, string>(1400);

            // The order of these calls matters only when two English strings normalize to the same
            // key, because the later Add then wins in all five tables. The order runs Interface,
            // Roles, Match, Teams and kits, World and objectives, Medical, System, Surfaces,
            // Sentences, Deployment, Refinement. That differs from the order the methods are
            // declared in, so reordering these lines can change which of two colliding rows
            // survives.
            SeedInterface();
            SeedRoles();
            SeedMatch();
            SeedTeamsAndKits();
            SeedWorldAndObjectives();
            SeedMedical();
            SeedSystem();
            SeedSurfaces();
            SeedSentences();
            SeedDeployment();
            // Refinement runs last, so each of its rows overrides any earlier row with an equal
            // normalized key. Its 'Choose team first' and the 'Choose a team first' from
            // SeedSentences are different strings and stay separate rows unless Normalize maps
            // them together.
            SeedRefinement();
        }

        /// <summary>Title-cases short menu labels; sentences are left untouched.</summary>
        private static string EnglishMenuLabel(string text)
        {
            // Any one of three tests marks the text as a sentence: more than 50 characters, any
            // '.', '!', '?' or newline, or more than six pieces when split on single spaces.
            // 'Stand up before placing a rally' splits into exactly six pieces and is title-cased.
            // 'Enemy too close to place a rally' splits into seven and is returned as written.
            // Commas, colons and dashes do not count as sentence marks.
            bool sentence = text.Length > 50
                || text.IndexOfAny(new[] { '.', '!', '?', '\n' }) >= 0
                || text.Split(' ', StringSplitOptions.None).Length > 6;
            // Sentences come back as the identical string, so their casing is exactly what the Add
            // call supplied. StringSplitOptions.None keeps empty pieces, so runs of spaces raise
            // the count. 'STEP 1 OF 3  •  CHOOSE TEAM' has only 27 characters, but its double
            // spaces yield nine pieces, two of them empty, so it is left exactly as written.
            if (sentence) return text;

            // The pattern matches runs that begin with an ASCII letter and continue with ASCII
            // letters or digits. Spaces, punctuation, slashes, hyphens, apostrophes and non-ASCII
            // characters end a word and are copied through unchanged. For 'Cleanup, clear
            // bodies/wrecks, stop match' (40 characters, five pieces, no sentence marks) the
            // matches are Cleanup, clear, bodies, wrecks, stop and match, giving 'Cleanup, Clear
            // Bodies/Wrecks, Stop Match'.
            return Regex.Replace(text, "[A-Za-z][A-Za-z0-9]*", match =>
            {
                string word = match.Value;
                // The minor-word test is an exact, case-sensitive comparison with five words.
                // 'for', 'or', 'on', 'at', 'by' and 'is' are all capitalized like any other word,
                // and a capital 'A' or 'The' is not treated as minor, although raising its first
                // letter changes nothing.
                bool minorWord = word == "to" || word == "of" || word == "and" || word == "the" || word == "a";
                // match.Index is the offset in the whole string, so a minor word stays lower-case
                // anywhere except at offset 0. 'Initial vehicle change sent to host' (six pieces,
                // 35 characters) becomes 'Initial Vehicle Change Sent to Host', while a label that
                // began with 'the' would have it capitalized.
                if (match.Index > 0 && minorWord) return word;
                // Only the first character changes, and it is upper-cased with the invariant
                // culture, so the result does not depend on the machine's locale. The rest of the
                // word is kept, so inner capitals survive: 'SL' and 'UI' stay as they are. Because
                // a hyphen ends a match, 'Read-only issued kit' becomes 'Read-Only Issued Kit'.
                return char.ToUpperInvariant(word[0]).ToString() + word.Substring(1);
            });
        }

        /// <summary>
        /// Writes one row across all five tables under a single shared key, so every column is
        /// found with the same normalized English text. The parameters are positional in column
        /// order, and a swapped pair would quietly file a translation under the wrong language.
        /// Translations are stored exactly as given. Only the English column is reshaped.
        /// </summary>
        private static void Add(string en, string ru, string uk, string fr, string de)
        {
            // The key is computed from the raw English argument, not from the title-cased display
            // form. Casing that EnglishMenuLabel adds therefore never affects lookup.
            string key = UiTranslation.Normalize(en);
            // The method returns before any write, so a text that normalizes to an empty string
            // adds nothing to any table. Without this check, all five tables would gain an entry
            // under the empty key.
            if (key.Length == 0) return;
            // Indexer assignment, unlike Dictionary.Add, replaces an existing key instead of
            // throwing ArgumentException. A repeated key is therefore settled by whichever call
            // runs last.
            _tables[0][key] = EnglishMenuLabel(en);
            // The translation columns are written even when they match the English text, as with
            // 'Fusion', 'Audio' or 'Solo'. Each key that reaches this point therefore exists in
            // every table.
            _tables[1][key] = ru;
            _tables[2][key] = uk;
            _tables[3][key] = fr;
            // German is written last. If the array is too short, the tables written before the
            // failing index keep the row, because nothing is rolled back.
            _tables[4][key] = de;
        }

        /// <summary>
        /// Rows for choosing a spawn, editing starting vehicles, placing and losing rally points,
        /// and the notices sent to or from the host. It runs tenth in Build, after SeedSentences
        /// and before SeedRefinement, so it loses only to Refinement if keys collide. Most of its
        /// English strings are short enough to be title-cased in the English table.
        /// </summary>
        private static void SeedDeployment()
        {
            // 'Choose spawn' has two pieces and no sentence marks, so the English table stores
            // 'Choose Spawn' while the other four columns keep the casing given here.
            Add("Choose spawn", "Выбрать точку появления", "Вибрати точку появи", "Choisir le point d’apparition", "Spawn wählen");
            Add("Automatic", "Автоматически", "Автоматично", "Automatique", "Automatisch");
            Add("Automatic spawn selected", "Выбрана автоматическая точка появления", "Вибрано автоматичну точку появи", "Point automatique sélectionné", "Automatischer Spawn gewählt");
            // 'Move spawn here' becomes 'Move Spawn Here'. The lookup key is still derived from
            // the lower-case original.
            Add("Move spawn here", "Перенести точку сюда", "Перенести точку сюди", "Déplacer le point ici", "Spawn hierher versetzen");
            Add("Select for my deployment", "Выбрать для моего появления", "Вибрати для моєї появи", "Choisir pour mon déploiement", "Für meinen Einstieg wählen");
            Add("Initial vehicles", "Техника на старте", "Техніка на старті", "Véhicules de départ", "Startfahrzeuge");
            // 'Starting vehicles by team' becomes 'Starting Vehicles By Team', because 'by' is not
            // among the five minor words.
            Add("Starting vehicles by team", "Стартовая техника по командам", "Стартова техніка за командами", "Véhicules de départ par équipe", "Startfahrzeuge je Team");
            Add("No faction vehicles configured", "Техника фракций не настроена", "Техніку фракцій не налаштовано", "Aucun véhicule de faction configuré", "Keine Fraktionsfahrzeuge eingerichtet");
            Add("Initial vehicles updated", "Стартовая техника обновлена", "Стартову техніку оновлено", "Véhicules de départ mis à jour", "Startfahrzeuge aktualisiert");
            Add("Initial vehicle removed", "Стартовая техника удалена", "Стартову техніку видалено", "Véhicule de départ retiré", "Startfahrzeug entfernt");
            Add("Place rally", "Разместить точку сбора", "Розмістити точку збору", "Placer le ralliement", "Sammelpunkt setzen");
            Add("Remove rally", "Убрать точку сбора", "Прибрати точку збору", "Retirer le ralliement", "Sammelpunkt entfernen");
            Add("Rally placed", "Точка сбора размещена", "Точку збору розміщено", "Ralliement placé", "Sammelpunkt gesetzt");
            Add("Rally removed", "Точка сбора убрана", "Точку збору прибрано", "Ralliement retiré", "Sammelpunkt entfernt");
            Add("Rally lost", "Точка сбора потеряна", "Точку збору втрачено", "Ralliement perdu", "Sammelpunkt verloren");
            Add("Rally destroyed", "Точка сбора уничтожена", "Точку збору знищено", "Ralliement détruit", "Sammelpunkt zerstört");
            Add("Request denied", "Запрос отклонён", "Запит відхилено", "Demande refusée", "Anfrage abgelehnt");
            Add("Left gun cleanup", "Уборка брошенного оружия", "Прибирання покинутої зброї", "Nettoyage des armes abandonnées", "Liegengelassene Waffen entfernen");
            Add("Team balancing", "Баланс команд", "Баланс команд", "Équilibrage des équipes", "Teamausgleich");
            // 'to' is a minor word past offset 0, so the English display is 'Update GalriBex to
            // Join', with the already mixed-case product word left untouched.
            Add("Update GalriBex to join", "Обновите GalriBex, чтобы войти", "Оновіть GalriBex, щоб приєднатися", "Mettez à jour GalriBex pour rejoindre", "GalriBex aktualisieren, um beizutreten");
            Add("Host notice", "Сообщение хоста", "Повідомлення хоста", "Message de l’hôte", "Hinweis vom Host");
            Add("Rally request sent to host", "Запрос точки сбора отправлен хосту", "Запит точки збору надіслано хосту", "Demande de ralliement envoyée à l’hôte", "Sammelpunktanfrage an Host gesendet");
            // Seven pieces mark this as a sentence, so the English text keeps its lower-case words
            // even though it has no punctuation and is under 50 characters.
            Add("Enemy too close to place a rally", "Враг слишком близко для точки сбора", "Ворог надто близько для точки збору", "Ennemi trop proche pour placer un ralliement", "Feind zu nah für einen Sammelpunkt");
            // Exactly six pieces, so this still counts as a label: 'Stand Up Before Placing a
            // Rally', with 'a' kept lower-case because it is minor and past offset 0.
            Add("Stand up before placing a rally", "Встаньте перед размещением точки сбора", "Встаньте перед розміщенням точки збору", "Relevez-vous avant de placer le ralliement", "Vor dem Setzen des Sammelpunkts aufstehen");
            // Six pieces, so it is title-cased as 'No Safe Ground At This Position'. 'at' is not
            // in the minor list.
            Add("No safe ground at this position", "Здесь нет безопасной поверхности", "Тут немає безпечної поверхні", "Aucun sol sûr à cet endroit", "Hier ist kein sicherer Boden");
            Add("Spawn move sent to host", "Перенос точки отправлен хосту", "Перенесення точки надіслано хосту", "Déplacement du point envoyé à l’hôte", "Spawnverschiebung an Host gesendet");
            // At 35 characters and six pieces this stays a label and becomes 'Initial Vehicle
            // Change Sent to Host'.
            Add("Initial vehicle change sent to host", "Изменение стартовой техники отправлено хосту", "Зміну стартової техніки надіслано хосту", "Modification des véhicules envoyée à l’hôte", "Änderung der Startfahrzeuge an Host gesendet");
            Add("Not started", "Не начато", "Не розпочато", "Pas commencé", "Nicht gestartet");
            Add("Selected spawn unavailable", "Выбранная точка недоступна", "Вибрана точка недоступна", "Point sélectionné indisponible", "Gewählter Spawn nicht verfügbar");
            // Offset 0 is never exempt, so a lower-case start is raised: 'automatic fallback' is
            // shown as 'Automatic Fallback' while its key still comes from the lower-case text.
            Add("automatic fallback", "автоматический запасной вариант", "автоматичний запасний варіант", "repli automatique", "automatische Ausweichwahl");
            // 'safer spawn preferred' becomes 'Safer Spawn Preferred' in English. The translations
            // stay lower-case as written.
            Add("safer spawn preferred", "приоритет безопасной точке", "пріоритет безпечній точці", "point plus sûr préféré", "sicherer Spawn bevorzugt");
        }

        /// <summary>
        /// Rows for shared buttons, toggle states, status words and settings headings. It runs
        /// first in Build, so if any later seed adds a key that normalizes the same way, that later
        /// row replaces the one from here in all five columns.
        /// </summary>
        private static void SeedInterface()
        {
            Add("Language", "Язык", "Мова", "Langue", "Sprache");
            Add("Interface Language", "Язык интерфейса", "Мова інтерфейсу", "Langue de l'interface", "Sprache der Oberfläche");
            // The final period makes this a sentence, so the English table keeps it exactly as
            // written.
            Add("Choose the language for every GalriBex screen.", "Выберите язык для всех экранов GalriBex.", "Виберіть мову для всіх екранів GalriBex.", "Choisissez la langue de tous les écrans GalriBex.", "Wähle die Sprache für alle GalriBex-Bildschirme.");
            Add("Names, maps and mod titles stay as their authors wrote them.", "Имена, карты и названия модов остаются такими, как их написали авторы.", "Імена, карти та назви модів лишаються такими, як їх написали автори.", "Les noms, cartes et titres de mods restent tels que leurs auteurs les ont écrits.", "Namen, Karten und Mod-Titel bleiben so, wie ihre Autoren sie geschrieben haben.");
            // Longer than 50 characters and containing periods, so the English text is left
            // unchanged.
            Add("This language needs a system font your machine does not have. Text will show as boxes.", "Для этого языка нужен системный шрифт, которого нет на вашем компьютере. Текст будет отображаться квадратами.", "Для цієї мови потрібен системний шрифт, якого немає на вашому комп'ютері. Текст відображатиметься квадратами.", "Cette langue nécessite une police système absente de votre machine. Le texte s'affichera en carrés.", "Diese Sprache benötigt eine Systemschrift, die auf deinem Rechner fehlt. Der Text erscheint als Kästchen.");
            Add("Match Settings", "Настройки матча", "Налаштування матчу", "Paramètres du match", "Spieleinstellungen");
            Add("Your Loadout", "Ваш комплект", "Ваш комплект", "Votre équipement", "Deine Ausrüstung");
            Add("Ready to Deploy", "Готов к высадке", "Готовий до висадки", "Prêt au déploiement", "Bereit zum Einsatz");
            Add("Refresh Website Map", "Обновить карту сайта", "Оновити карту сайту", "Actualiser la carte du site", "Website-Karte aktualisieren");
            Add("Home", "Главная", "Головна", "Accueil", "Start");
            Add("Dashboard", "Панель", "Панель", "Tableau de bord", "Übersicht");
            Add("Misc", "Прочее", "Інше", "Divers", "Sonstiges");
            Add("Settings", "Настройки", "Налаштування", "Réglages", "Einstellungen");
            Add("Personal Settings", "Личные настройки", "Особисті налаштування", "Réglages personnels", "Persönliche Einstellungen");
            Add("Personal preferences", "Личные предпочтения", "Особисті вподобання", "Préférences personnelles", "Persönliche Vorlieben");
            Add("Notifications", "Уведомления", "Сповіщення", "Notifications", "Benachrichtigungen");
            Add("Personal Inbox", "Личные сообщения", "Особисті повідомлення", "Boîte personnelle", "Persönlicher Posteingang");
            Add("Inbox", "Входящие", "Вхідні", "Boîte de réception", "Posteingang");
            Add("Credits", "Авторы", "Автори", "Crédits", "Mitwirkende");
            // The ampersand is copied through, and both words already begin upper-case, so the
            // English value equals the argument.
            Add("About & Updates", "О моде и обновления", "Про мод та оновлення", "À propos et mises à jour", "Über & Updates");
            Add("Account and Pairing", "Аккаунт и привязка", "Обліковий запис і прив'язка", "Compte et association", "Konto und Kopplung");
            Add("Account", "Аккаунт", "Обліковий запис", "Compte", "Konto");
            Add("Developer Board", "Панель разработчика", "Панель розробника", "Console développeur", "Entwicklerkonsole");
            Add("Developer Access", "Доступ разработчика", "Доступ розробника", "Accès développeur", "Entwicklerzugriff");
            Add("Server Browser", "Список серверов", "Список серверів", "Navigateur de serveurs", "Serverliste");
            Add("Pack Browser", "Каталог паков", "Каталог паків", "Navigateur de packs", "Paket-Browser");
            // The same word in every column still creates a row in every table, so a lookup for
            // this key succeeds in each language.
            Add("Fusion", "Fusion", "Fusion", "Fusion", "Fusion");
            Add("General", "Общее", "Загальне", "Général", "Allgemein");
            Add("Gameplay", "Игровой процесс", "Ігровий процес", "Jeu", "Spielablauf");
            Add("Audio", "Звук", "Звук", "Audio", "Audio");
            Add("Visual", "Графика", "Графіка", "Visuel", "Grafik");
            Add("Combat", "Бой", "Бій", "Combat", "Kampf");
            Add("Compatibility", "Совместимость", "Сумісність", "Compatibilité", "Kompatibilität");
            Add("Content", "Контент", "Контент", "Contenu", "Inhalte");
            Add("Content Control", "Управление контентом", "Керування контентом", "Contrôle du contenu", "Inhaltskontrolle");
            Add("World", "Мир", "Світ", "Monde", "Welt");
            Add("Rules", "Правила", "Правила", "Règles", "Regeln");
            Add("Status", "Статус", "Статус", "Statut", "Status");
            Add("Live Status", "Текущий статус", "Поточний статус", "Statut en direct", "Live-Status");
            Add("Leadership", "Командование", "Командування", "Commandement", "Führung");
            Add("Access", "Доступ", "Доступ", "Accès", "Zugriff");
            Add("Release Access", "Доступ к релизу", "Доступ до релізу", "Accès à la publication", "Release-Zugriff");
            Add("Open", "Открыть", "Відкрити", "Ouvrir", "Öffnen");
            Add("Close", "Закрыть", "Закрити", "Fermer", "Schließen");
            Add("Save", "Сохранить", "Зберегти", "Enregistrer", "Speichern");
            Add("Saved", "Сохранено", "Збережено", "Enregistré", "Gespeichert");
            Add("Load", "Загрузить", "Завантажити", "Charger", "Laden");
            Add("Edit", "Изменить", "Змінити", "Modifier", "Bearbeiten");
            Add("Clear", "Очистить", "Очистити", "Effacer", "Leeren");
            Add("Clean Up", "Убрать", "Прибрати", "Nettoyer", "Aufräumen");
            Add("Cleanup", "Очистка", "Очищення", "Nettoyage", "Aufräumen");
            Add("Reset", "Сбросить", "Скинути", "Réinitialiser", "Zurücksetzen");
            Add("Reset Counts", "Сбросить счётчики", "Скинути лічильники", "Réinitialiser les compteurs", "Zähler zurücksetzen");
            Add("Select", "Выбрать", "Вибрати", "Sélectionner", "Auswählen");
            Add("Selected", "Выбрано", "Вибрано", "Sélectionné", "Ausgewählt");
            Add("Selection Only", "Только выбор", "Лише вибір", "Sélection seulement", "Nur Auswahl");
            Add("Rename", "Переименовать", "Перейменувати", "Renommer", "Umbenennen");
            Add("Remove", "Удалить", "Видалити", "Retirer", "Entfernen");
            Add("Approve", "Одобрить", "Схвалити", "Approuver", "Genehmigen");
            Add("Approved", "Одобрено", "Схвалено", "Approuvé", "Genehmigt");
            Add("Deny", "Отклонить", "Відхилити", "Refuser", "Ablehnen");
            Add("Accept", "Принять", "Прийняти", "Accepter", "Annehmen");
            Add("Dismiss", "Скрыть", "Сховати", "Ignorer", "Verwerfen");
            Add("Join", "Войти", "Приєднатися", "Rejoindre", "Beitreten");
            Add("Join Now", "Войти сейчас", "Приєднатися зараз", "Rejoindre maintenant", "Jetzt beitreten");
            Add("Direct Join", "Прямой вход", "Прямий вхід", "Accès direct", "Direkter Beitritt");
            // 'Direct joining' becomes 'Direct Joining' in English. It has its own row, separate
            // from 'Direct Join', even though the translations match, unless Normalize maps the
            // two to one key.
            Add("Direct joining", "Прямой вход", "Прямий вхід", "Accès direct", "Direkter Beitritt");
            Add("Start", "Начать", "Почати", "Démarrer", "Starten");
            Add("Start Game", "Начать игру", "Почати гру", "Démarrer la partie", "Spiel starten");
            Add("Start match", "Начать матч", "Почати матч", "Démarrer le match", "Match starten");
            Add("Stop", "Остановить", "Зупинити", "Arrêter", "Stoppen");
            Add("Use", "Исп.", "Вик.", "Utiliser", "Nutzen");
            Add("Equip", "Взять", "Взяти", "Équiper", "Ausrüsten");
            Add("Fix", "Исправить", "Виправити", "Corriger", "Beheben");
            Add("Change", "Изменить", "Змінити", "Changer", "Ändern");
            Add("Check", "Проверить", "Перевірити", "Vérifier", "Prüfen");
            Add("Check Now", "Проверить сейчас", "Перевірити зараз", "Vérifier maintenant", "Jetzt prüfen");
            // 'Check for update' becomes 'Check For Update', since 'for' is capitalized like any
            // word outside the minor list.
            Add("Check for update", "Проверить обновления", "Перевірити оновлення", "Rechercher une mise à jour", "Nach Update suchen");
            Add("Refresh", "Обновить", "Оновити", "Actualiser", "Aktualisieren");
            Add("Install", "Установить", "Встановити", "Installer", "Installieren");
            Add("Installed", "Установлено", "Встановлено", "Installé", "Installiert");
            Add("Download", "Скачать", "Завантажити", "Télécharger", "Herunterladen");
            Add("Sync Now", "Синхронизировать", "Синхронізувати", "Synchroniser", "Jetzt synchronisieren");
            Add("Allow", "Разрешить", "Дозволити", "Autoriser", "Erlauben");
            Add("Block", "Блокировать", "Блокувати", "Bloquer", "Blockieren");
            Add("Add", "Добавить", "Додати", "Ajouter", "Hinzufügen");
            Add("Back", "Назад", "Назад", "Retour", "Zurück");
            Add("More", "Ещё", "Ще", "Plus", "Mehr");
            Add("Auto", "Авто", "Авто", "Auto", "Auto");
            Add("Auto Assign", "Авто-распределение", "Авто-розподіл", "Attribution auto", "Auto-Zuweisung");
            // The dots of the ellipsis count as sentence marks, so 'Loading...' is stored as
            // written.
            Add("Loading...", "Загрузка...", "Завантаження...", "Chargement...", "Wird geladen...");
            Add("On", "Вкл", "Увімк", "Activé", "An");
            Add("Off", "Выкл", "Вимк", "Désactivé", "Aus");
            Add("Active", "Активно", "Активно", "Actif", "Aktiv");
            Add("Pending", "Ожидает", "Очікує", "En attente", "Ausstehend");
            Add("Waiting", "Ожидание", "Очікування", "En attente", "Wartet");
            Add("Now", "Сейчас", "Зараз", "Maintenant", "Jetzt");
            Add("Locked", "Заблокировано", "Заблоковано", "Verrouillé", "Gesperrt");
            Add("Blocked", "Заблокировано", "Заблоковано", "Bloqué", "Blockiert");
            Add("Full", "Полный", "Повний", "Complet", "Voll");
            Add("Free", "Свободно", "Вільно", "Libre", "Frei");
            Add("Safe", "Безопасно", "Безпечно", "Sûr", "Sicher");
            Add("Threat", "Угроза", "Загроза", "Menace", "Bedrohung");
            Add("Shared", "Общий", "Спільний", "Partagé", "Geteilt");
            Add("Solo", "Соло", "Соло", "Solo", "Solo");
            Add("Remote", "Удалённый", "Віддалений", "Distant", "Entfernt");
            Add("Current", "Текущий", "Поточний", "Actuel", "Aktuell");
            Add("Connected", "Подключено", "Підключено", "Connecté", "Verbunden");
            Add("Offline", "Не в сети", "Не в мережі", "Hors ligne", "Offline");
            Add("Paired", "Привязано", "Прив'язано", "Associé", "Verknüpft");
            Add("In Use", "Используется", "Використовується", "Utilisé", "In Benutzung");
            Add("Incomplete", "Не завершено", "Не завершено", "Incomplet", "Unvollständig");
            Add("Unknown", "Неизвестно", "Невідомо", "Inconnu", "Unbekannt");
            Add("None", "Нет", "Немає", "Aucun", "Keine");
            Add("Unlimited", "Без ограничений", "Без обмежень", "Illimité", "Unbegrenzt");
            Add("No Cap", "Без лимита", "Без ліміту", "Sans limite", "Kein Limit");
            Add("Cap", "Лимит", "Ліміт", "Limite", "Limit");
            Add("Max", "Макс", "Макс", "Max", "Max");
            Add("Name", "Имя", "Ім'я", "Nom", "Name");
            Add("Save Name", "Имя сохранения", "Ім'я збереження", "Nom de sauvegarde", "Speichername");
            Add("Save Value", "Сохранить значение", "Зберегти значення", "Enregistrer la valeur", "Wert speichern");
            Add("Tag", "Метка", "Мітка", "Tag", "Kürzel");
            Add("Role", "Роль", "Роль", "Rôle", "Rolle");
            Add("Owner", "Владелец", "Власник", "Propriétaire", "Besitzer");
            Add("Item", "Предмет", "Предмет", "Objet", "Gegenstand");
            Add("Items", "Предметы", "Предмети", "Objets", "Gegenstände");
            Add("Slots", "Слоты", "Слоти", "Emplacements", "Slots");
            Add("Space", "Пробел", "Пробіл", "Espace", "Leertaste");
            Add("Backspace", "Забой", "Забій", "Retour arrière", "Rücktaste");
        }

        /// <summary>
        /// Rows for game and lobby states, saved setups, lives and respawn timing, join and vehicle
        /// requests, and host cleanup actions. It runs third in Build, after SeedRoles, so later
        /// seeds can still replace any of its keys. Entries that already use title case pass
        /// through EnglishMenuLabel unchanged.
        /// </summary>
        private static void SeedMatch()
        {
            Add("Game", "Игра", "Гра", "Partie", "Spiel");
            Add("Game Rules", "Правила игры", "Правила гри", "Règles du jeu", "Spielregeln");
            Add("Game Status", "Состояние игры", "Стан гри", "État de la partie", "Spielstatus");
            Add("Game Overview", "Обзор игры", "Огляд гри", "Vue d'ensemble", "Spielübersicht");
            Add("Game Running", "Игра идёт", "Гра триває", "Partie en cours", "Spiel läuft");
            // The em dash is neither a word character nor a space, so this splits into four
            // pieces, passes the label test and comes back unchanged because every word already
            // starts upper-case.
            Add("Game Running — Host", "Игра идёт — хост", "Гра триває — хост", "Partie en cours — hôte", "Spiel läuft — Host");
            Add("Game in Progress", "Игра идёт", "Гра триває", "Partie en cours", "Spiel läuft");
            Add("Game Not Started", "Игра не начата", "Гру не почато", "Partie non démarrée", "Spiel nicht gestartet");
            // 'the' sits past offset 0 and matches a minor word exactly, so the English value
            // stays 'Set Up the Game'.
            Add("Set Up the Game", "Настроить игру", "Налаштувати гру", "Configurer la partie", "Spiel einrichten");
            Add("Join the Game", "Войти в игру", "Увійти в гру", "Rejoindre la partie", "Dem Spiel beitreten");
            Add("Joining the game", "Вход в игру", "Вхід у гру", "Connexion à la partie", "Spiel wird betreten");
            Add("Join Running Game", "Войти в идущую игру", "Увійти в гру, що триває", "Rejoindre la partie en cours", "Laufendem Spiel beitreten");
            // The question mark makes this a sentence, so it is not reshaped. The next row has no
            // '?', goes through title-casing and keeps 'to' lower-case, so both English values
            // read the same apart from the mark.
            Add("Ready to Start?", "Готовы начать?", "Готові почати?", "Prêt à démarrer ?", "Bereit zum Start?");
            Add("Ready to Start", "Готово к старту", "Готово до старту", "Prêt à démarrer", "Startbereit");
            // This row and 'Ready to Deploy' in SeedInterface differ only in case. If Normalize
            // gives them equal keys, this later row replaces the earlier one in all five columns.
            // The English display is 'Ready to Deploy' either way.
            Add("Ready to deploy", "Готов к высадке", "Готовий до висадки", "Prêt au déploiement", "Einsatzbereit");
            Add("Ready", "Готов", "Готовий", "Prêt", "Bereit");
            Add("Ready Up", "Подтвердить готовность", "Підтвердити готовність", "Se déclarer prêt", "Bereit melden");
            Add("Live", "В игре", "У грі", "En direct", "Live");
            Add("Lobby", "Лобби", "Лобі", "Salon", "Lobby");
            Add("Lobby Invite", "Приглашение в лобби", "Запрошення до лобі", "Invitation au salon", "Lobby-Einladung");
            Add("Unnamed lobby", "Лобби без названия", "Лобі без назви", "Salon sans nom", "Unbenannte Lobby");
            Add("Templates", "Шаблоны", "Шаблони", "Modèles", "Vorlagen");
            Add("Saved Setups", "Сохранённые настройки", "Збережені налаштування", "Configurations enregistrées", "Gespeicherte Setups");
            // 'Load or save setup' becomes 'Load Or Save Setup', since 'or' is not one of the five
            // minor words.
            Add("Load or save setup", "Загрузить или сохранить настройку", "Завантажити або зберегти налаштування", "Charger ou enregistrer", "Setup laden oder speichern");
            Add("Load or Save a Setup", "Загрузить или сохранить настройку", "Завантажити або зберегти налаштування", "Charger ou enregistrer une configuration", "Setup laden oder speichern");
            Add("Save This Setup As...", "Сохранить настройку как...", "Зберегти налаштування як...", "Enregistrer sous...", "Setup speichern unter...");
            Add("Save Grabbed", "Сохранить взятое", "Зберегти взяте", "Enregistrer l'objet tenu", "Gehaltenes speichern");
            Add("Lives", "Жизни", "Життя", "Vies", "Leben");
            Add("Side Lives", "Жизни стороны", "Життя сторони", "Vies du camp", "Leben der Seite");
            Add("Lives & Respawn", "Жизни и возрождение", "Життя та відродження", "Vies et réapparition", "Leben & Wiedereinstieg");
            // 'Lives and objective control' becomes 'Lives and Objective Control'. 'and' is minor
            // and not at offset 0.
            Add("Lives and objective control", "Жизни и контроль целей", "Життя та контроль цілей", "Vies et contrôle des objectifs", "Leben und Zielkontrolle");
            Add("Lives and objectives", "Жизни и цели", "Життя та цілі", "Vies et objectifs", "Leben und Ziele");
            Add("Side lives disabled", "Жизни стороны отключены", "Життя сторони вимкнено", "Vies du camp désactivées", "Seiten-Leben deaktiviert");
            Add("Unlimited side lives", "Неограниченные жизни стороны", "Необмежені життя сторони", "Vies du camp illimitées", "Unbegrenzte Seiten-Leben");
            Add("Respawn", "Возрождение", "Відродження", "Réapparition", "Wiedereinstieg");
            Add("Respawn Delay", "Задержка возрождения", "Затримка відродження", "Délai de réapparition", "Wiedereinstiegs-Verzögerung");
            Add("Respawn Wave", "Волна возрождения", "Хвиля відродження", "Vague de réapparition", "Wiedereinstiegs-Welle");
            Add("Respawn In", "Возрождение через", "Відродження через", "Réapparition dans", "Wiedereinstieg in");
            Add("Death Time", "Время до смерти", "Час до смерті", "Temps avant la mort", "Zeit bis zum Tod");
            Add("Incap Time", "Время без сознания", "Час непритомності", "Temps d'incapacité", "Zeit bewusstlos");
            Add("Body Time", "Время тела", "Час тіла", "Durée du corps", "Verweildauer der Leiche");
            Add("Capture Time", "Время захвата", "Час захоплення", "Temps de capture", "Eroberungszeit");
            Add("Tickets left", "Осталось очков", "Залишилось очок", "Tickets restants", "Verbleibende Tickets");
            Add("Incapacitated", "Без сознания", "Непритомний", "Hors de combat", "Kampfunfähig");
            Add("Killed in Action", "Погиб в бою", "Загинув у бою", "Mort au combat", "Im Einsatz gefallen");
            Add("Redeploying", "Возвращение в бой", "Повернення в бій", "Redéploiement", "Erneuter Einsatz");
            Add("Spawning In", "Появление через", "Поява через", "Apparition dans", "Erscheint in");
            Add("Stand By", "Ожидайте", "Очікуйте", "Patientez", "Bitte warten");
            Add("Awaiting Redeployment", "Ожидание переброски", "Очікування перекидання", "En attente de redéploiement", "Warte auf erneuten Einsatz");
            Add("Teammate Required", "Нужен союзник", "Потрібен союзник", "Coéquipier requis", "Teamkamerad erforderlich");
            Add("Time Until Death", "Время до смерти", "Час до смерті", "Temps avant la mort", "Zeit bis zum Tod");
            Add("Down", "Ранен", "Поранений", "À terre", "Am Boden");
            Add("Healthy", "Здоров", "Здоровий", "En bonne santé", "Gesund");
            Add("Return to Team Spawn", "Вернуться на точку команды", "Повернутися на точку команди", "Retour au point d'équipe", "Zum Team-Spawn zurück");
            // Seven pieces, so this note is treated as a sentence and stays lower-case after the
            // first word.
            Add("Manual return does not grant spawn protection", "Ручной возврат не даёт защиты после появления", "Ручне повернення не дає захисту після появи", "Le retour manuel n'accorde aucune protection", "Manuelle Rückkehr gewährt keinen Spawnschutz");
            Add("Request", "Запрос", "Запит", "Demande", "Anfrage");
            Add("Requests", "Запросы", "Запити", "Demandes", "Anfragen");
            Add("Vehicle Request", "Запрос транспорта", "Запит транспорту", "Demande de véhicule", "Fahrzeuganfrage");
            Add("Vehicle Requests", "Запросы транспорта", "Запити транспорту", "Demandes de véhicule", "Fahrzeuganfragen");
            Add("Team Join Requests", "Запросы на вступление", "Запити на вступ", "Demandes d'adhésion", "Beitrittsanfragen");
            Add("Pending join requests", "Ожидающие запросы", "Запити в очікуванні", "Demandes en attente", "Ausstehende Anfragen");
            Add("Approve Team Join Requests", "Одобрять запросы на вступление", "Схвалювати запити на вступ", "Approuver les adhésions", "Beitritte genehmigen");
            Add("Approve Vehicle Requests", "Одобрять запросы транспорта", "Схвалювати запити транспорту", "Approuver les véhicules", "Fahrzeuge genehmigen");
            Add("Approval required", "Требуется одобрение", "Потрібне схвалення", "Approbation requise", "Genehmigung erforderlich");
            Add("Decision", "Решение", "Рішення", "Décision", "Entscheidung");
            Add("Invites and notices", "Приглашения и уведомления", "Запрошення та сповіщення", "Invitations et avis", "Einladungen und Hinweise");
            Add("Invites and System Notices", "Приглашения и системные уведомления", "Запрошення та системні сповіщення", "Invitations et avis système", "Einladungen und Systemhinweise");
            Add("Website lobby invitation", "Приглашение с сайта", "Запрошення з сайту", "Invitation depuis le site", "Einladung von der Website");
            Add("Website request", "Запрос с сайта", "Запит із сайту", "Demande du site", "Anfrage von der Website");
            Add("Freeze All Players", "Заморозить всех игроков", "Заморозити всіх гравців", "Figer tous les joueurs", "Alle Spieler einfrieren");
            Add("Unfreeze All Players", "Разморозить всех игроков", "Розморозити всіх гравців", "Libérer tous les joueurs", "Alle Spieler freigeben");
            Add("Clear All Corpses", "Убрать все тела", "Прибрати всі тіла", "Retirer tous les corps", "Alle Leichen entfernen");
            Add("Clear Visuals", "Очистить эффекты", "Очистити ефекти", "Effacer les effets", "Effekte löschen");
            Add("Dead Bodies", "Тела", "Тіла", "Corps", "Leichen");
            // Title-casing raises the lower-case 'on' supplied here, so the English table shows
            // 'Static Weapons On Bodies'.
            Add("Static Weapons on Bodies", "Статичное оружие на телах", "Статична зброя на тілах", "Armes statiques sur les corps", "Statische Waffen an Leichen");
            Add("Static Holster Weapon Models", "Статичные модели оружия в кобуре", "Статичні моделі зброї в кобурі", "Modèles d'armes statiques dans les étuis", "Statische Holster-Waffenmodelle");
            Add("Bodies", "Тела", "Тіла", "Corps", "Leichen");
            Add("Bodies & Cleanup", "Тела и очистка", "Тіла та очищення", "Corps et nettoyage", "Leichen & Aufräumen");
            Add("Map cleanup", "Очистка карты", "Очищення карти", "Nettoyage de la carte", "Karten-Aufräumen");
            // 'Map cleanup on start' becomes 'Map Cleanup On Start'.
            Add("Map cleanup on start", "Очистка карты при старте", "Очищення карти на старті", "Nettoyage au démarrage", "Aufräumen beim Start");
        }

        /// <summary>
        /// Rows for injury states, body regions and their short forms, wound types, medical
        /// supplies, and the CPR prompts and cancellations. It runs sixth in Build. Several prompts
        /// here sit right at the six-piece limit, so small wording changes can move them between
        /// label and sentence handling.
        /// </summary>
        private static void SeedMedical()
        {
            Add("Medical", "Медицина", "Медицина", "Médical", "Medizin");
            Add("Medical supplies", "Медицинские припасы", "Медичні припаси", "Fournitures médicales", "Sanitätsmaterial");
            Add("Combat & Medical", "Бой и медицина", "Бій та медицина", "Combat et médical", "Kampf & Medizin");
            Add("Medical Quick Menu", "Быстрое меню медика", "Швидке меню медика", "Menu médical rapide", "Medizin-Schnellmenü");
            Add("Quick menu", "Быстрое меню", "Швидке меню", "Menu rapide", "Schnellmenü");
            // 'Open wrist treatment UI' becomes 'Open Wrist Treatment UI'. 'UI' keeps both
            // capitals because only the first letter of a match is changed.
            Add("Open wrist treatment UI", "Открыть меню лечения на запястье", "Відкрити меню лікування на зап'ясті", "Ouvrir le menu de soins au poignet", "Behandlungsmenü am Handgelenk öffnen");
            Add("Treatments moved to the medical quick menu", "Лечение перенесено в быстрое меню медика", "Лікування перенесено до швидкого меню медика", "Les soins sont passés dans le menu médical rapide", "Behandlungen sind ins Medizin-Schnellmenü umgezogen");
            Add("Detected controllers", "Обнаруженные контроллеры", "Виявлені контролери", "Manettes détectées", "Erkannte Controller");
            Add("Open with", "Открыть с помощью", "Відкрити за допомогою", "Ouvrir avec", "Öffnen mit");
            Add("Tap to change", "Коснитесь, чтобы изменить", "Торкніться, щоб змінити", "Touchez pour changer", "Tippen zum Ändern");
            Add("Patient", "Пациент", "Пацієнт", "Patient", "Patient");
            Add("Region", "Область", "Ділянка", "Zone", "Region");
            Add("Treatment", "Лечение", "Лікування", "Soin", "Behandlung");
            Add("Supplies", "Припасы", "Припаси", "Fournitures", "Vorräte");
            Add("Overall", "Всего", "Загалом", "Global", "Gesamt");
            Add("Blood Loss", "Кровопотеря", "Крововтрата", "Perte de sang", "Blutverlust");
            Add("Bleed Speed", "Скорость кровотечения", "Швидкість кровотечі", "Vitesse du saignement", "Blutungsgeschwindigkeit");
            Add("Fall Damage", "Урон от падения", "Шкода від падіння", "Dégâts de chute", "Fallschaden");
            Add("Arm Stamina", "Выносливость рук", "Витривалість рук", "Endurance des bras", "Armausdauer");
            Add("Arm Stamina Strength", "Сила выносливости рук", "Сила витривалості рук", "Force d'endurance des bras", "Stärke der Armausdauer");
            Add("Applying", "Применяется", "Застосовується", "Application", "Wird angewendet");
            Add("Applied", "Применено", "Застосовано", "Appliqué", "Angewendet");
            Add("s left", "с осталось", "с залишилось", "s restant", "s übrig");
            Add("Hold Still", "Не двигайтесь", "Не рухайтеся", "Ne bougez pas", "Still halten");
            Add("Infinite", "Бесконечно", "Нескінченно", "Illimité", "Unbegrenzt");
            Add("Head", "Голова", "Голова", "Tête", "Kopf");
            Add("Chest", "Грудь", "Груди", "Torse", "Brust");
            Add("Abdomen", "Живот", "Живіт", "Abdomen", "Bauch");
            Add("Left Arm", "Левая рука", "Ліва рука", "Bras gauche", "Linker Arm");
            Add("Right Arm", "Правая рука", "Права рука", "Bras droit", "Rechter Arm");
            Add("Left Leg", "Левая нога", "Ліва нога", "Jambe gauche", "Linkes Bein");
            Add("Right Leg", "Правая нога", "Права нога", "Jambe droite", "Rechtes Bein");
            // Each word already starts upper-case, so the abbreviated region labels pass through
            // unchanged.
            Add("L Arm", "Лев. рука", "Лів. рука", "Bras G", "L Arm");
            Add("R Arm", "Прав. рука", "Прав. рука", "Bras D", "R Arm");
            Add("L Leg", "Лев. нога", "Лів. нога", "Jambe G", "L Bein");
            Add("R Leg", "Прав. нога", "Прав. нога", "Jambe D", "R Bein");
            Add("Alive", "Жив", "Живий", "Vivant", "Am Leben");
            Add("Injured", "Ранен", "Поранений", "Blessé", "Verletzt");
            Add("Critical", "Критическое", "Критичний", "Critique", "Kritisch");
            Add("Minor", "Лёгкое", "Легкий", "Léger", "Leicht");
            Add("Moderate", "Среднее", "Середній", "Modéré", "Mäßig");
            Add("Severe", "Тяжёлое", "Тяжкий", "Grave", "Schwer");
            Add("Dead", "Мёртв", "Мертвий", "Mort", "Tot");
            Add("Respawning", "Возрождение", "Відродження", "Réapparition", "Wiedereinstieg");
            Add("Bleeding wound", "Кровоточащая рана", "Кровоточива рана", "Plaie hémorragique", "Blutende Wunde");
            Add("Gunshot wound", "Огнестрельное ранение", "Вогнепальне поранення", "Blessure par balle", "Schusswunde");
            Add("Fracture", "Перелом", "Перелом", "Fracture", "Knochenbruch");
            Add("Shock", "Шок", "Шок", "Choc", "Schock");
            Add("Trauma", "Травма", "Травма", "Traumatisme", "Trauma");
            Add("Headshot kill", "Убийство в голову", "Вбивство в голову", "Élimination à la tête", "Kopfschuss-Tötung");
            Add("Bandage", "Бинт", "Бинт", "Bandage", "Verband");
            Add("Medkit", "Аптечка", "Аптечка", "Trousse de soins", "Verbandskasten");
            Add("Morphine", "Морфин", "Морфін", "Morphine", "Morphin");
            Add("Saline", "Физраствор", "Фізрозчин", "Sérum physiologique", "Kochsalzlösung");
            Add("Splint", "Шина", "Шина", "Attelle", "Schiene");
            Add("Start CPR", "Начать СЛР", "Почати СЛР", "Commencer la RCP", "HLW beginnen");
            // Six pieces make this a label: 'Place Both Hands On the Chest'. 'on' is raised and
            // 'the' is kept.
            Add("Place both hands on the chest", "Положите обе руки на грудь", "Покладіть обидві руки на груди", "Placez les deux mains sur le torse", "Beide Hände auf die Brust legen");
            Add("Hands back on the chest", "Верните руки на грудь", "Поверніть руки на груди", "Remettez les mains sur le torse", "Hände zurück auf die Brust");
            // The spaced hyphen counts as its own piece, giving six, so the English text becomes
            // 'Push Down - Hard and Fast'.
            Add("Push down - hard and fast", "Нажимайте сильно и быстро", "Натискайте сильно і швидко", "Appuyez fort et vite", "Fest und schnell drücken");
            // 'Good rhythm - keep going' becomes 'Good Rhythm - Keep Going'. The hyphen is copied
            // through.
            Add("Good rhythm - keep going", "Хороший ритм — продолжайте", "Гарний ритм — продовжуйте", "Bon rythme, continuez", "Guter Rhythmus, weiter so");
            Add("Faster", "Быстрее", "Швидше", "Plus vite", "Schneller");
            Add("Slow down", "Медленнее", "Повільніше", "Ralentissez", "Langsamer");
            Add("No patient selected", "Пациент не выбран", "Пацієнта не вибрано", "Aucun patient sélectionné", "Kein Patient ausgewählt");
            Add("No teammate within reach", "Рядом нет союзника", "Поруч немає союзника", "Aucun coéquipier à portée", "Kein Teamkamerad in Reichweite");
            // Ten pieces, so the prompt is left as written even though it contains no sentence
            // punctuation.
            Add("CPR is for a downed teammate - select them first", "СЛР применяется к раненому союзнику — сначала выберите его", "СЛР застосовується до пораненого союзника — спершу виберіть його", "La RCP s'applique à un coéquipier à terre — sélectionnez-le d'abord", "HLW gilt einem am Boden liegenden Teamkameraden — wähle ihn zuerst aus");
            Add("CPR cancelled: menu closed", "СЛР отменена: меню закрыто", "СЛР скасовано: меню закрито", "RCP annulée : menu fermé", "HLW abgebrochen: Menü geschlossen");
            // Seven pieces, so it is stored unchanged. The colon form on the line before has four
            // pieces and is title-cased instead.
            Add("CPR stopped - compressions were not continued", "СЛР прекращена — компрессии не продолжались", "СЛР припинено — компресії не продовжувались", "RCP arrêtée — les compressions n'ont pas continué", "HLW gestoppt — Kompressionen wurden nicht fortgesetzt");
            Add("Cancelled: menu closed", "Отменено: меню закрыто", "Скасовано: меню закрито", "Annulé : menu fermé", "Abgebrochen: Menü geschlossen");
            Add("Local player position unavailable", "Позиция игрока недоступна", "Позиція гравця недоступна", "Position du joueur indisponible", "Spielerposition nicht verfügbar");
            // 'Orange exposed' becomes 'Orange Exposed'. The colour word is part of the key, so a
            // lookup must pass the same English phrase.
            Add("Orange exposed", "Оранжевый — без защиты", "Помаранчевий — без захисту", "Orange : exposé", "Orange: ungeschützt");
            Add("Cyan covered", "Голубой — под защитой", "Блакитний — під захистом", "Cyan : couvert", "Cyan: geschützt");
            Add("Red damage", "Красный — повреждение", "Червоний — пошкодження", "Rouge : dégâts", "Rot: Schaden");
            Add("White blast", "Белый — взрывная волна", "Білий — вибухова хвиля", "Blanc : souffle", "Weiß: Druckwelle");
        }

        /// <summary>
        /// Rows for the three-step deploy header, team and loadout prompts, the page error state,
        /// and the rally and flag labels. As the last seed in Build, any row here overrides an
        /// earlier row whose English text normalizes to the same key.
        /// </summary>
        private static void SeedRefinement()
        {
            // The bullet and double spaces give nine pieces, so all three step headers keep their
            // upper-case text and spacing exactly.
            Add("STEP 1 OF 3  •  CHOOSE TEAM", "ШАГ 1 ИЗ 3  •  ВЫБЕРИТЕ КОМАНДУ", "КРОК 1 ІЗ 3  •  ВИБЕРІТЬ КОМАНДУ", "ÉTAPE 1 SUR 3  •  CHOISIR UNE ÉQUIPE", "SCHRITT 1 VON 3  •  TEAM WÄHLEN");
            Add("STEP 2 OF 3  •  CHOOSE LOADOUT", "ШАГ 2 ИЗ 3  •  ВЫБЕРИТЕ СНАРЯЖЕНИЕ", "КРОК 2 ІЗ 3  •  ВИБЕРІТЬ СПОРЯДЖЕННЯ", "ÉTAPE 2 SUR 3  •  CHOISIR UN ÉQUIPEMENT", "SCHRITT 2 VON 3  •  AUSRÜSTUNG WÄHLEN");
            Add("STEP 3 OF 3  •  READY UP", "ШАГ 3 ИЗ 3  •  ПОДТВЕРДИТЕ ГОТОВНОСТЬ", "КРОК 3 ІЗ 3  •  ПІДТВЕРДЬТЕ ГОТОВНІСТЬ", "ÉTAPE 3 SUR 3  •  SE DÉCLARER PRÊT", "SCHRITT 3 VON 3  •  BEREIT MELDEN");
            Add("Choose a loadout", "Выберите снаряжение", "Виберіть спорядження", "Choisir un équipement", "Ausrüstung wählen");
            // Three pieces, so this becomes 'Choose Team First'. It is a separate key from 'Choose
            // a team first' in SeedSentences unless Normalize merges them.
            Add("Choose team first", "Сначала выберите команду", "Спочатку виберіть команду", "Choisir d’abord une équipe", "Zuerst Team wählen");
            // Seven pieces, so it is a sentence. 'its' and the other lower-case words stay as
            // supplied.
            Add("Choose a team to see its loadouts", "Выберите команду, чтобы увидеть снаряжение", "Виберіть команду, щоб побачити спорядження", "Choisir une équipe pour voir ses équipements", "Team wählen, um seine Ausrüstung zu sehen");
            Add("Waiting for host", "Ожидание хоста", "Очікування хоста", "En attente de l’hôte", "Warten auf Host");
            // Seven pieces, so the English text is kept unchanged.
            Add("Stop the match to edit initial vehicles", "Остановите матч, чтобы изменить начальную технику", "Зупиніть матч, щоб змінити початкову техніку", "Arrêter la partie pour modifier les véhicules initiaux", "Spiel stoppen, um Startfahrzeuge zu ändern");
            Add("Action details", "Подробности действия", "Подробиці дії", "Détails de l’action", "Aktionsdetails");
            Add("Details", "Подробнее", "Докладніше", "Détails", "Details");
            Add("Page unavailable", "Страница недоступна", "Сторінка недоступна", "Page indisponible", "Seite nicht verfügbar");
            // Contains periods, so the English text is stored as given, apostrophe included.
            Add("Couldn't load this page. Try again.", "Не удалось загрузить страницу. Повторите попытку.", "Не вдалося завантажити сторінку. Спробуйте ще раз.", "Impossible de charger cette page. Réessayez.", "Diese Seite konnte nicht geladen werden. Erneut versuchen.");
            Add("Retry", "Повторить", "Повторити", "Réessayer", "Erneut versuchen");
            Add("Enemy nearby", "Враг рядом", "Ворог поруч", "Ennemi à proximité", "Feind in der Nähe");
            // 'Uses one team life' becomes 'Uses One Team Life'.
            Add("Uses one team life", "Тратит одну жизнь команды", "Витрачає одне життя команди", "Utilise une vie d’équipe", "Verbraucht ein Teamleben");
            Add("Join after start", "Войти после начала", "Приєднатися після початку", "Rejoindre après le début", "Nach Beginn beitreten");
            Add("Original map spawn", "Исходная точка карты", "Початкова точка карти", "Point d’apparition initial", "Ursprünglicher Kartenstartpunkt");
            Add("No players need help", "Никому не нужна помощь", "Нікому не потрібна допомога", "Aucun joueur n’a besoin d’aide", "Kein Spieler braucht Hilfe");
            Add("Player needs setup", "игроку нужна настройка", "гравцю потрібне налаштування", "joueur à préparer", "Spieler muss sich vorbereiten");
            Add("Players need setup", "игрокам нужна настройка", "гравцям потрібне налаштування", "joueurs à préparer", "Spieler müssen sich vorbereiten");
            Add("Check match setup", "Проверьте настройки матча", "Перевірте налаштування матчу", "Vérifier la configuration", "Spieleinstellungen prüfen");
            Add("No rally placed", "Точка сбора не установлена", "Точку збору не встановлено", "Aucun point de ralliement", "Kein Sammelpunkt platziert");
            Add("Spawns left", "возрождений осталось", "відроджень залишилось", "réapparitions restantes", "Wiedereinstiege übrig");
            Add("Remove within 4 m", "Удаление в радиусе 4 м", "Видалення в радіусі 4 м", "Retirer à moins de 4 m", "Zum Entfernen auf 4 m nähern");
            Add("Flag artwork", "Рисунок флага", "Малюнок прапора", "Motif du drapeau", "Flaggenmotiv");
            // 'Flag spawn & size' becomes 'Flag Spawn & Size'. The ampersand is not matched.
            Add("Flag spawn & size", "Создание и размер флага", "Створення та розмір прапора", "Apparition et taille du drapeau", "Flagge erstellen und skalieren");
        }

        /// <summary>
        /// Rows for player, squad, leader, host and roster labels. It runs second in Build, so only
        /// later seeds can replace its keys. Almost all entries are already title-cased, so
        /// EnglishMenuLabel returns most of them unchanged.
        /// </summary>
        private static void SeedRoles()
        {
            Add("Player", "Игрок", "Гравець", "Joueur", "Spieler");
            Add("Players", "Игроки", "Гравці", "Joueurs", "Spieler");
            Add("Player List", "Список игроков", "Список гравців", "Liste des joueurs", "Spielerliste");
            Add("Players & Teams", "Игроки и команды", "Гравці та команди", "Joueurs et équipes", "Spieler & Teams");
            Add("Player Assignment", "Распределение игроков", "Розподіл гравців", "Attribution des joueurs", "Spielerzuweisung");
            Add("Squad", "Отделение", "Відділення", "Escouade", "Trupp");
            Add("My Squad", "Моё отделение", "Моє відділення", "Mon escouade", "Mein Trupp");
            Add("Squad Assembly", "Сбор отделения", "Збір відділення", "Rassemblement d'escouade", "Truppsammlung");
            Add("Squad Command", "Командование отделением", "Командування відділенням", "Commandement d'escouade", "Truppführung");
            Add("Squad Status", "Состояние отделения", "Стан відділення", "État de l'escouade", "Truppstatus");
            Add("Squad Ready", "Отделение готово", "Відділення готове", "Escouade prête", "Trupp bereit");
            Add("Squad Roster", "Состав отделения", "Склад відділення", "Effectif de l'escouade", "Truppaufstellung");
            Add("Squad Leader", "Командир отделения", "Командир відділення", "Chef d'escouade", "Truppführer");
            Add("Current Squad Leader", "Текущий командир отделения", "Поточний командир відділення", "Chef d'escouade actuel", "Aktueller Truppführer");
            Add("Make Squad Leader", "Назначить командиром", "Призначити командиром", "Nommer chef d'escouade", "Zum Truppführer machen");
            Add("Leader", "Командир", "Командир", "Chef", "Anführer");
            // 'SL' already begins upper-case and its second letter is left alone, so 'SL Options'
            // is unchanged.
            Add("SL Options", "Настройки командира", "Налаштування командира", "Options du chef", "Truppführer-Optionen");
            Add("SL Approval Required", "Требуется одобрение командира", "Потрібне схвалення командира", "Approbation du chef requise", "Zustimmung des Truppführers nötig");
            Add("Host", "Хост", "Хост", "Hôte", "Host");
            Add("Host Options", "Настройки хоста", "Налаштування хоста", "Options de l'hôte", "Host-Optionen");
            Add("Host Setup", "Настройка хоста", "Налаштування хоста", "Configuration de l'hôte", "Host-Einrichtung");
            Add("Host Authority", "Полномочия хоста", "Повноваження хоста", "Autorité de l'hôte", "Host-Autorität");
            Add("Setup Overview", "Обзор настройки", "Огляд налаштування", "Vue d'ensemble", "Einrichtungsübersicht");
            Add("Live Control", "Управление матчем", "Керування матчем", "Contrôle en direct", "Live-Steuerung");
            Add("Live Actions", "Действия в матче", "Дії в матчі", "Actions en direct", "Live-Aktionen");
            Add("Live Edit", "Правка на ходу", "Правка на ходу", "Édition en direct", "Live-Bearbeitung");
            Add("Command Queue", "Очередь команд", "Черга команд", "File de commandement", "Führungs-Warteschlange");
            Add("Command Slot", "Слот командира", "Слот командира", "Poste de commandement", "Führungsposten");
            Add("Member", "Участник", "Учасник", "Membre", "Mitglied");
            Add("Members", "Участники", "Учасники", "Membres", "Mitglieder");
            Add("Members and kits", "Участники и комплекты", "Учасники та комплекти", "Membres et kits", "Mitglieder und Kits");
            Add("Crew", "Экипаж", "Екіпаж", "Équipage", "Besatzung");
            Add("Roster", "Состав", "Склад", "Effectif", "Aufstellung");
            Add("Team Roster", "Состав команды", "Склад команди", "Effectif de l'équipe", "Teamaufstellung");
            Add("Lobby roster", "Состав лобби", "Склад лобі", "Effectif du salon", "Lobby-Aufstellung");
            Add("Team Policy", "Правила команды", "Правила команди", "Politique d'équipe", "Team-Richtlinie");
            Add("Team Browser", "Обзор команд", "Огляд команд", "Navigateur d'équipes", "Team-Browser");
            Add("Ready Room", "Комната готовности", "Кімната готовності", "Salle de préparation", "Bereitschaftsraum");
            Add("Field", "Поле боя", "Поле бою", "Terrain", "Feld");
            Add("Match Brief", "Сводка матча", "Зведення матчу", "Briefing du match", "Match-Briefing");
            Add("Preflight", "Проверка готовности", "Перевірка готовності", "Vérifications", "Startprüfung");
            Add("Preflight ready", "Проверка пройдена", "Перевірку пройдено", "Vérifications terminées", "Startprüfung bestanden");
            Add("Kit & Supplies", "Комплект и припасы", "Комплект і припаси", "Kit et fournitures", "Kit & Vorräte");
            Add("Your Kit", "Ваш комплект", "Ваш комплект", "Votre kit", "Dein Kit");
            Add("Deployment and players", "Развёртывание и игроки", "Розгортання та гравці", "Déploiement et joueurs", "Einsatz und Spieler");
            Add("Lobby control", "Управление лобби", "Керування лобі", "Contrôle du salon", "Lobby-Steuerung");
            // 'Review membership decisions' becomes 'Review Membership Decisions'.
            Add("Review membership decisions", "Решения по составу", "Рішення щодо складу", "Décisions d'adhésion", "Aufnahme-Entscheidungen prüfen");
            Add("Review preflight blockers", "Проверить препятствия к старту", "Перевірити перешкоди до старту", "Vérifier les blocages", "Startblocker prüfen");
            // 'Request from squad lead' becomes 'Request From Squad Lead', since 'from' is not
            // minor.
            Add("Request from squad lead", "Запросить у командира", "Запитати в командира", "Demander au chef d'escouade", "Beim Truppführer anfragen");
            // Five pieces, so it becomes 'Manage Squad Members and Kits', with 'and' kept
            // lower-case.
            Add("Manage squad members and kits", "Управление составом и комплектами", "Керування складом і комплектами", "Gérer les membres et les kits", "Mitglieder und Kits verwalten");
            Add("Squad state", "Состояние отделения", "Стан відділення", "État de l'escouade", "Truppstatus");
        }

        /// <summary>
        /// Rows for instructions, rule notes, empty-state messages and other longer text. Most
        /// contain a sentence mark, pass 50 characters or exceed six pieces, so EnglishMenuLabel
        /// returns them as written. The few short ones without punctuation are still title-cased.
        /// It runs ninth, ahead of SeedDeployment and SeedRefinement.
        /// </summary>
        private static void SeedSentences()
        {
            // The period after the step number counts as a sentence mark, so the numbered steps
            // keep their mixed casing.
            Add("1. Pick a Team", "1. Выберите команду", "1. Виберіть команду", "1. Choisissez une équipe", "1. Team wählen");
            Add("1. Select a Team", "1. Выберите команду", "1. Виберіть команду", "1. Choisissez une équipe", "1. Team wählen");
            Add("2. Select a Loadout", "2. Выберите снаряжение", "2. Виберіть спорядження", "2. Choisissez un équipement", "2. Ausrüstung wählen");
            Add("3. Ready Up", "3. Подтвердите готовность", "3. Підтвердьте готовність", "3. Déclarez-vous prêt", "3. Bereit melden");
            Add("Step 1: pick a team above.", "Шаг 1: выберите команду выше.", "Крок 1: виберіть команду вище.", "Étape 1 : choisissez une équipe ci-dessus.", "Schritt 1: Wähle oben ein Team.");
            Add("Step 2: choose a kit above.", "Шаг 2: выберите комплект выше.", "Крок 2: виберіть комплект вище.", "Étape 2 : choisissez un kit ci-dessus.", "Schritt 2: Wähle oben ein Kit.");
            Add("Step 3: press READY UP below.", "Шаг 3: нажмите ГОТОВНОСТЬ ниже.", "Крок 3: натисніть ГОТОВНІСТЬ нижче.", "Étape 3 : appuyez sur PRÊT ci-dessous.", "Schritt 3: Drücke unten BEREIT MELDEN.");
            Add("Now choose a kit.", "Теперь выберите комплект.", "Тепер виберіть комплект.", "Choisissez maintenant un kit.", "Wähle jetzt ein Kit.");
            Add("Choose a team first", "Сначала выберите команду", "Спершу виберіть команду", "Choisissez d'abord une équipe", "Wähle zuerst ein Team");
            Add("Pick a team first.", "Сначала выберите команду.", "Спершу виберіть команду.", "Choisissez d'abord une équipe.", "Wähle zuerst ein Team.");
            Add("Go back and pick a team first.", "Вернитесь и сначала выберите команду.", "Поверніться і спершу виберіть команду.", "Revenez en arrière et choisissez d'abord une équipe.", "Geh zurück und wähle zuerst ein Team.");
            Add("Pick a team first - it owns the kit list", "Сначала выберите команду — от неё зависит список комплектов", "Спершу виберіть команду — від неї залежить список комплектів", "Choisissez d'abord une équipe : c'est elle qui détermine la liste des kits", "Wähle zuerst ein Team — es bestimmt die Kit-Liste");
            Add("Pick a team and kit. The host starts the game.", "Выберите команду и комплект. Игру начинает хост.", "Виберіть команду та комплект. Гру починає хост.", "Choisissez une équipe et un kit. C'est l'hôte qui lance la partie.", "Wähle Team und Kit. Der Host startet das Spiel.");
            Add("Press READY UP and wait for the host.", "Нажмите ГОТОВНОСТЬ и дождитесь хоста.", "Натисніть ГОТОВНІСТЬ і зачекайте на хоста.", "Appuyez sur PRÊT et attendez l'hôte.", "Drücke BEREIT MELDEN und warte auf den Host.");
            // It has no '.', '!' or '?' and is only 35 characters, but seven pieces make it a
            // sentence. The letters after the apostrophe are therefore not treated as a separate
            // word to capitalize.
            Add("You're ready — waiting for the host", "Вы готовы — ожидание хоста", "Ви готові — очікування хоста", "Vous êtes prêt — en attente de l'hôte", "Du bist bereit — warte auf den Host");
            Add("You're ready. The host will start the game.", "Вы готовы. Хост начнёт игру.", "Ви готові. Хост почне гру.", "Vous êtes prêt. L'hôte lancera la partie.", "Du bist bereit. Der Host startet das Spiel.");
            Add("Once you're ready, the host can start the game", "Как только вы будете готовы, хост сможет начать игру", "Щойно ви будете готові, хост зможе почати гру", "Dès que vous êtes prêt, l'hôte peut lancer la partie", "Sobald du bereit bist, kann der Host das Spiel starten");
            Add("You are done. Changing team or kit makes you unready.", "Готово. Смена команды или комплекта снимет готовность.", "Готово. Зміна команди або комплекту зніме готовність.", "C'est fait. Changer d'équipe ou de kit vous rend non prêt.", "Fertig. Ein Wechsel von Team oder Kit hebt deine Bereitschaft auf.");
            Add("Changing team or loadout makes you unready again", "Смена команды или снаряжения снова снимет готовность", "Зміна команди або спорядження знову зніме готовність", "Changer d'équipe ou d'équipement vous rend de nouveau non prêt", "Ein Wechsel von Team oder Ausrüstung hebt deine Bereitschaft wieder auf");
            Add("Picking a loadout doesn't spawn it. You get it when you deploy.", "Выбор снаряжения не выдаёт его. Вы получите его при высадке.", "Вибір спорядження не видає його. Ви отримаєте його при висадці.", "Choisir un équipement ne le fait pas apparaître. Vous le recevez au déploiement.", "Eine Ausrüstung zu wählen erzeugt sie nicht. Du bekommst sie beim Einsatz.");
            Add("The match is live. Pick another loadout above and you'll swap in place.", "Матч идёт. Выберите другое снаряжение выше — замена произойдёт на месте.", "Матч триває. Виберіть інше спорядження вище — заміна відбудеться на місці.", "Le match est en cours. Choisissez un autre équipement ci-dessus, l'échange se fait sur place.", "Das Match läuft. Wähle oben eine andere Ausrüstung, der Tausch passiert an Ort und Stelle.");
            Add("Your kit is issued on deployment and respawn.", "Комплект выдаётся при высадке и возрождении.", "Комплект видається при висадці та відродженні.", "Votre kit est fourni au déploiement et à la réapparition.", "Dein Kit wird beim Einsatz und beim Wiedereinstieg ausgegeben.");
            Add("Your kit is issued when you deploy", "Комплект выдаётся при высадке", "Комплект видається при висадці", "Votre kit est fourni au déploiement", "Dein Kit wird beim Einsatz ausgegeben");
            Add("You'll spawn at your team's point with your loadout. It costs you one life.", "Вы появитесь на точке своей команды со снаряжением. Это стоит одной жизни.", "Ви з'явитеся на точці своєї команди зі спорядженням. Це коштує одного життя.", "Vous apparaîtrez au point de votre équipe avec votre équipement. Cela coûte une vie.", "Du erscheinst am Punkt deines Teams mit deiner Ausrüstung. Das kostet dich ein Leben.");
            Add("Joining moves you to your team spawn and gives you the kit", "Вход переносит вас на точку команды и выдаёт комплект", "Вхід переносить вас на точку команди та видає комплект", "Rejoindre vous emmène au point de votre équipe et vous donne le kit", "Der Beitritt bringt dich zum Team-Spawn und gibt dir das Kit");
            Add("Nothing moves you, changes your kit or swaps your avatar until you press join", "Ничего не изменится, пока вы не нажмёте вход", "Нічого не зміниться, доки ви не натиснете вхід", "Rien ne bouge, ne change votre kit ni votre avatar tant que vous n'avez pas rejoint", "Nichts bewegt dich, ändert dein Kit oder tauscht deinen Avatar, bis du beitrittst");
            Add("Start deploys everyone and issues the kit they selected.", "Старт высаживает всех и выдаёт выбранные комплекты.", "Старт висаджує всіх і видає вибрані комплекти.", "Le démarrage déploie tout le monde et fournit le kit choisi.", "Der Start setzt alle ein und gibt das gewählte Kit aus.");
            Add("They join from their own DEPLOY screen.", "Они входят со своего экрана высадки.", "Вони входять зі свого екрана висадки.", "Ils rejoignent depuis leur propre écran de déploiement.", "Sie treten über ihren eigenen Einsatz-Bildschirm bei.");
            Add("Tell the host.", "Сообщите хосту.", "Повідомте хоста.", "Prévenez l'hôte.", "Sag dem Host Bescheid.");
            // Four pieces, so it becomes 'Fix Blockers Before Start'.
            Add("Fix blockers before start", "Устраните препятствия перед стартом", "Усуньте перешкоди перед стартом", "Corrigez les blocages avant de démarrer", "Blocker vor dem Start beheben");
            // Five pieces, so it becomes 'Fix the Red Steps Above'.
            Add("Fix the red steps above", "Исправьте красные шаги выше", "Виправте червоні кроки вище", "Corrigez les étapes en rouge ci-dessus", "Behebe die roten Schritte oben");
            Add("Check what is missing", "Проверьте, чего не хватает", "Перевірте, чого бракує", "Vérifiez ce qui manque", "Prüfe, was fehlt");
            // The em dash is a piece of its own, giving seven, so this status line is stored
            // unchanged.
            Add("Setup complete — the game can start", "Настройка завершена — игру можно начинать", "Налаштування завершено — гру можна починати", "Configuration terminée — la partie peut démarrer", "Einrichtung abgeschlossen — das Spiel kann starten");
            // Eight pieces, so it is treated as a sentence and kept as written.
            Add("Teams are locked while the game is running", "Команды заблокированы, пока игра идёт", "Команди заблоковані, доки гра триває", "Les équipes sont verrouillées pendant la partie", "Teams sind während des laufenden Spiels gesperrt");
            Add("Only the host can edit teams", "Только хост может менять команды", "Лише хост може змінювати команди", "Seul l'hôte peut modifier les équipes", "Nur der Host kann Teams bearbeiten");
            Add("Only the host can set loadout ammo", "Только хост задаёт боеприпасы снаряжения", "Лише хост задає боєприпаси спорядження", "Seul l'hôte définit les munitions", "Nur der Host legt die Ausrüstungsmunition fest");
            Add("Only the host can set loadout avatars", "Только хост задаёт аватары снаряжения", "Лише хост задає аватари спорядження", "Seul l'hôte définit les avatars d'équipement", "Nur der Host legt die Ausrüstungs-Avatare fest");
            Add("Only the host can set team avatars", "Только хост задаёт аватары команд", "Лише хост задає аватари команд", "Seul l'hôte définit les avatars d'équipe", "Nur der Host legt die Team-Avatare fest");
            Add("Only the host can set the BoneMenu whitelist", "Только хост задаёт белый список BoneMenu", "Лише хост задає білий список BoneMenu", "Seul l'hôte définit la liste blanche BoneMenu", "Nur der Host legt die BoneMenu-Whitelist fest");
            Add("Only the Fusion lobby host can run setup.", "Только хост лобби Fusion может настраивать.", "Лише хост лобі Fusion може налаштовувати.", "Seul l'hôte du salon Fusion peut configurer.", "Nur der Fusion-Lobby-Host kann einrichten.");
            Add("Only the Fusion lobby host can change host options.", "Только хост лобби Fusion может менять настройки хоста.", "Лише хост лобі Fusion може змінювати налаштування хоста.", "Seul l'hôte du salon Fusion peut modifier ses options.", "Nur der Fusion-Lobby-Host kann Host-Optionen ändern.");
            // Six pieces and 33 characters, so it is title-cased as 'Host Access Is No Longer
            // Available'.
            Add("Host access is no longer available", "Доступ хоста больше недоступен", "Доступ хоста більше недоступний", "L'accès hôte n'est plus disponible", "Host-Zugriff ist nicht mehr verfügbar");
            Add("Squad command is available only to the active squad leader", "Командование доступно только действующему командиру отделения", "Командування доступне лише чинному командиру відділення", "Le commandement n'est accessible qu'au chef d'escouade en poste", "Truppführung steht nur dem aktiven Truppführer offen");
            Add("Only the current squad leader can open SL options", "Только текущий командир отделения может открыть его настройки", "Лише поточний командир відділення може відкрити його налаштування", "Seul le chef d'escouade actuel peut ouvrir ses options", "Nur der aktuelle Truppführer kann die Truppführer-Optionen öffnen");
            Add("Developer Board is restricted to dev builds and developer accounts", "Панель разработчика доступна только в dev-сборках и для аккаунтов разработчиков", "Панель розробника доступна лише в dev-збірках і для акаунтів розробників", "La console développeur est réservée aux builds et comptes de développement", "Die Entwicklerkonsole ist auf Dev-Builds und Entwicklerkonten beschränkt");
            Add("Host-controlled match rules are read-only during live play", "Правила матча, заданные хостом, нельзя менять во время игры", "Правила матчу, задані хостом, не можна змінювати під час гри", "Les règles définies par l'hôte sont en lecture seule en cours de partie", "Vom Host gesetzte Regeln sind im laufenden Spiel schreibgeschützt");
            Add("Match rules live in the host workspace", "Правила матча находятся в рабочей области хоста", "Правила матчу розташовані в робочій області хоста", "Les règles du match se trouvent dans l'espace de l'hôte", "Die Match-Regeln liegen im Host-Bereich");
            Add("The game's already started, so you can't change your loadout now.", "Игра уже началась, сменить снаряжение уже нельзя.", "Гра вже почалася, змінити спорядження вже не можна.", "La partie a déjà commencé, vous ne pouvez plus changer d'équipement.", "Das Spiel läuft schon, du kannst deine Ausrüstung jetzt nicht mehr wechseln.");
            Add("The host must start the match before requests open", "Хост должен начать матч, прежде чем откроются запросы", "Хост має почати матч, перш ніж відкриються запити", "L'hôte doit lancer le match avant l'ouverture des demandes", "Der Host muss das Match starten, bevor Anfragen möglich sind");
            Add("The host has not configured any teams.", "Хост не настроил ни одной команды.", "Хост не налаштував жодної команди.", "L'hôte n'a configuré aucune équipe.", "Der Host hat keine Teams konfiguriert.");
            Add("Join a team before selecting or editing loadouts", "Вступите в команду, прежде чем выбирать снаряжение", "Приєднайтеся до команди, перш ніж обирати спорядження", "Rejoignez une équipe avant de choisir un équipement", "Tritt einem Team bei, bevor du Ausrüstung wählst");
            Add("Choose a team before requesting a vehicle", "Выберите команду перед запросом транспорта", "Виберіть команду перед запитом транспорту", "Choisissez une équipe avant de demander un véhicule", "Wähle ein Team, bevor du ein Fahrzeug anforderst");
            Add("Choose a team and loadout before requesting a vehicle.", "Выберите команду и снаряжение перед запросом транспорта.", "Виберіть команду та спорядження перед запитом транспорту.", "Choisissez une équipe et un équipement avant de demander un véhicule.", "Wähle Team und Ausrüstung, bevor du ein Fahrzeug anforderst.");
            Add("Choose a team before SL options can apply", "Выберите команду, чтобы настройки командира применились", "Виберіть команду, щоб налаштування командира застосувались", "Choisissez une équipe pour que les options du chef s'appliquent", "Wähle ein Team, damit die Truppführer-Optionen greifen");
            Add("Choose a loadout available to your team", "Выберите снаряжение, доступное вашей команде", "Виберіть спорядження, доступне вашій команді", "Choisissez un équipement disponible pour votre équipe", "Wähle eine für dein Team verfügbare Ausrüstung");
            Add("Choose a team to see its available loadouts.", "Выберите команду, чтобы увидеть её снаряжение.", "Виберіть команду, щоб побачити її спорядження.", "Choisissez une équipe pour voir ses équipements.", "Wähle ein Team, um seine Ausrüstungen zu sehen.");
            Add("Choose a flag above to see that team's loadouts.", "Выберите флаг выше, чтобы увидеть снаряжение команды.", "Виберіть прапор вище, щоб побачити спорядження команди.", "Choisissez un drapeau ci-dessus pour voir les équipements de l'équipe.", "Wähle oben eine Flagge, um die Ausrüstungen des Teams zu sehen.");
            Add("Create a team before editing loadouts.", "Создайте команду, прежде чем менять снаряжение.", "Створіть команду, перш ніж змінювати спорядження.", "Créez une équipe avant de modifier les équipements.", "Erstelle ein Team, bevor du Ausrüstungen bearbeitest.");
            Add("No editable team is available.", "Нет команды, доступной для правки.", "Немає команди, доступної для редагування.", "Aucune équipe modifiable n'est disponible.", "Kein bearbeitbares Team verfügbar.");
            // 'Objective no longer exists' becomes 'Objective No Longer Exists'.
            Add("Objective no longer exists", "Цель больше не существует", "Ціль більше не існує", "L'objectif n'existe plus", "Das Ziel existiert nicht mehr");
            Add("Spawn no longer exists", "Точка появления больше не существует", "Точка появи більше не існує", "Le point d'apparition n'existe plus", "Der Spawnpunkt existiert nicht mehr");
            Add("That loadout no longer exists", "Это снаряжение больше не существует", "Це спорядження більше не існує", "Cet équipement n'existe plus", "Diese Ausrüstung existiert nicht mehr");
            Add("Player is no longer in the lobby", "Игрока больше нет в лобби", "Гравця більше немає в лобі", "Le joueur n'est plus dans le salon", "Der Spieler ist nicht mehr in der Lobby");
            Add("No loadouts yet.", "Снаряжения пока нет.", "Спорядження поки немає.", "Aucun équipement pour l'instant.", "Noch keine Ausrüstungen.");
            Add("This team has no kits yet.", "У этой команды пока нет комплектов.", "У цієї команди поки немає комплектів.", "Cette équipe n'a encore aucun kit.", "Dieses Team hat noch keine Kits.");
            Add("This team has no loadouts.", "У этой команды нет снаряжения.", "У цієї команди немає спорядження.", "Cette équipe n'a aucun équipement.", "Dieses Team hat keine Ausrüstungen.");
            Add("This team has no loadouts. Ask the host to configure one.", "У этой команды нет снаряжения. Попросите хоста настроить его.", "У цієї команди немає спорядження. Попросіть хоста налаштувати його.", "Cette équipe n'a aucun équipement. Demandez à l'hôte d'en configurer un.", "Dieses Team hat keine Ausrüstungen. Bitte den Host, eine einzurichten.");
            Add("No notifications are waiting.", "Уведомлений нет.", "Сповіщень немає.", "Aucune notification en attente.", "Keine Benachrichtigungen.");
            Add("No Personal Notices", "Нет личных уведомлений", "Немає особистих сповіщень", "Aucun avis personnel", "Keine persönlichen Hinweise");
            Add("No objective points placed yet", "Точки целей ещё не размещены", "Точки цілей ще не розміщено", "Aucun point d'objectif placé", "Noch keine Zielpunkte platziert");
            Add("No objectives have been placed.", "Цели не размещены.", "Цілі не розміщено.", "Aucun objectif n'a été placé.", "Es wurden keine Ziele platziert.");
            Add("No points placed yet", "Точки ещё не размещены", "Точки ще не розміщено", "Aucun point placé", "Noch keine Punkte platziert");
            Add("No respawn points yet", "Точек возрождения пока нет", "Точок відродження поки немає", "Aucun point de réapparition", "Noch keine Wiedereinstiegspunkte");
            Add("No players in this view yet", "В этом виде пока нет игроков", "У цьому вигляді поки немає гравців", "Aucun joueur dans cette vue", "Noch keine Spieler in dieser Ansicht");
            Add("No players in this view.", "В этом виде нет игроков.", "У цьому вигляді немає гравців.", "Aucun joueur dans cette vue.", "Keine Spieler in dieser Ansicht.");
            Add("No Players in This View", "В этом виде нет игроков", "У цьому вигляді немає гравців", "Aucun joueur dans cette vue", "Keine Spieler in dieser Ansicht");
            Add("No soldiers on your team yet.", "В вашей команде пока нет бойцов.", "У вашій команді поки немає бійців.", "Aucun soldat dans votre équipe.", "Noch keine Soldaten in deinem Team.");
            Add("No saved setups yet.", "Сохранённых настроек пока нет.", "Збережених налаштувань поки немає.", "Aucune configuration enregistrée.", "Noch keine gespeicherten Setups.");
            Add("No vehicles saved for this faction yet.", "Для этой фракции транспорт не сохранён.", "Для цієї фракції транспорт не збережено.", "Aucun véhicule enregistré pour cette faction.", "Für diese Fraktion sind keine Fahrzeuge gespeichert.");
            Add("No Vehicles Configured For Your Team", "Для вашей команды транспорт не настроен", "Для вашої команди транспорт не налаштовано", "Aucun véhicule configuré pour votre équipe", "Für dein Team sind keine Fahrzeuge konfiguriert");
            Add("Your faction has no requestable vehicles.", "У вашей фракции нет транспорта для запроса.", "У вашої фракції немає транспорту для запиту.", "Votre faction n'a aucun véhicule à demander.", "Deine Fraktion hat keine anforderbaren Fahrzeuge.");
            Add("No command decisions waiting", "Решений командира не ожидается", "Рішень командира не очікується", "Aucune décision en attente", "Keine Führungsentscheidungen offen");
            Add("Command queue clear", "Очередь команд пуста", "Черга команд порожня", "File de commandement vide", "Führungs-Warteschlange leer");
            // Hyphens split matches, so this becomes 'No Watch-List Mods Detected'.
            Add("No watch-list mods detected", "Модов из списка наблюдения не обнаружено", "Модів зі списку спостереження не виявлено", "Aucun mod surveillé détecté", "Keine beobachteten Mods erkannt");
            Add("No top-level BoneMenu mod pages detected yet.", "Страницы модов BoneMenu пока не обнаружены.", "Сторінки модів BoneMenu поки не виявлено.", "Aucune page de mod BoneMenu détectée.", "Noch keine BoneMenu-Mod-Seiten erkannt.");
            Add("No GalriBex lobbies are listed right now.", "Сейчас нет доступных лобби GalriBex.", "Зараз немає доступних лобі GalriBex.", "Aucun salon GalriBex pour le moment.", "Derzeit sind keine GalriBex-Lobbys gelistet.");
            Add("No website packs are loaded. Press refresh.", "Паки с сайта не загружены. Нажмите обновить.", "Паки із сайту не завантажено. Натисніть оновити.", "Aucun pack du site chargé. Appuyez sur actualiser.", "Keine Website-Pakete geladen. Drücke Aktualisieren.");
            Add("Waiting for other GalriBex players...", "Ожидание других игроков GalriBex...", "Очікування інших гравців GalriBex...", "En attente d'autres joueurs GalriBex...", "Warte auf andere GalriBex-Spieler...");
            Add("GalriBex players appear here automatically.", "Игроки GalriBex появляются здесь автоматически.", "Гравці GalriBex з'являються тут автоматично.", "Les joueurs GalriBex apparaissent ici automatiquement.", "GalriBex-Spieler erscheinen hier automatisch.");
            Add("Loading live lobbies from galribex.org...", "Загрузка активных лобби с milsimhub.example...", "Завантаження активних лобі з milsimhub.example...", "Chargement des salons depuis milsimhub.example...", "Lade aktive Lobbys von milsimhub.example...");
            Add("Checking galribex.org for a GalriBex update", "Проверка обновлений GalriBex на milsimhub.example", "Перевірка оновлень GalriBex на milsimhub.example", "Recherche d'une mise à jour sur milsimhub.example", "Suche nach einem GalriBex-Update auf milsimhub.example");
            Add("Website sync is disabled.", "Синхронизация с сайтом отключена.", "Синхронізацію із сайтом вимкнено.", "La synchronisation du site est désactivée.", "Website-Synchronisierung ist deaktiviert.");
            Add("Fusion is connected.", "Fusion подключён.", "Fusion підключено.", "Fusion est connecté.", "Fusion ist verbunden.");
            Add("Start or join a Fusion lobby.", "Создайте или войдите в лобби Fusion.", "Створіть або увійдіть у лобі Fusion.", "Créez ou rejoignez un salon Fusion.", "Erstelle oder betrete eine Fusion-Lobby.");
            Add("Enable it under General settings.", "Включите это в общих настройках.", "Увімкніть це в загальних налаштуваннях.", "Activez-le dans les réglages généraux.", "Aktiviere es in den allgemeinen Einstellungen.");
            Add("Open BoneMenu once, then return here.", "Откройте BoneMenu один раз и вернитесь сюда.", "Відкрийте BoneMenu один раз і поверніться сюди.", "Ouvrez BoneMenu une fois, puis revenez ici.", "Öffne BoneMenu einmal und komm dann hierher zurück.");
            Add("Grab the items for a kit, then create one below.", "Возьмите предметы для комплекта, затем создайте его ниже.", "Візьміть предмети для комплекту, потім створіть його нижче.", "Prenez les objets d'un kit, puis créez-le ci-dessous.", "Nimm die Gegenstände für ein Kit und erstelle es unten.");
            Add("Grab a spawned vehicle part and save it below.", "Возьмите деталь появившегося транспорта и сохраните её ниже.", "Візьміть деталь транспорту, що з'явився, і збережіть її нижче.", "Prenez une pièce du véhicule apparu et enregistrez-la ci-dessous.", "Nimm ein Teil des erschienenen Fahrzeugs und speichere es unten.");
            Add("Stand in the exact spot before pressing ADD on the next screen.", "Встаньте точно на нужное место, прежде чем нажать ДОБАВИТЬ на следующем экране.", "Станьте точно на потрібне місце, перш ніж натиснути ДОДАТИ на наступному екрані.", "Placez-vous exactement à l'endroit voulu avant d'appuyer sur AJOUTER.", "Stell dich genau an die Stelle, bevor du auf dem nächsten Bildschirm HINZUFÜGEN drückst.");
            Add("Equip the avatar you want in BONELAB, then add it here. Empty whitelist means no avatar lock.", "Наденьте нужный аватар в BONELAB, затем добавьте его сюда. Пустой список — без ограничения аватара.", "Одягніть потрібний аватар у BONELAB, потім додайте його сюди. Порожній список — без обмеження аватара.", "Équipez l'avatar voulu dans BONELAB, puis ajoutez-le ici. Une liste vide signifie aucun verrouillage.", "Rüste den gewünschten Avatar in BONELAB aus und füge ihn hier hinzu. Leere Whitelist heißt keine Avatar-Sperre.");
            Add("A loadout avatar overrides the faction list.", "Аватар снаряжения имеет приоритет над списком фракции.", "Аватар спорядження має пріоритет над списком фракції.", "Un avatar d'équipement prime sur la liste de faction.", "Ein Ausrüstungs-Avatar hat Vorrang vor der Fraktionsliste.");
            Add("Clearing it returns this kit to the faction whitelist.", "Очистка вернёт этот комплект в белый список фракции.", "Очищення поверне цей комплект до білого списку фракції.", "L'effacer renvoie ce kit à la liste blanche de faction.", "Das Leeren gibt dieses Kit an die Fraktions-Whitelist zurück.");
            Add("Ammo clears first on game start and respawn", "Боеприпасы обнуляются при старте игры и возрождении", "Боєприпаси обнуляються на старті гри та при відродженні", "Les munitions sont remises à zéro au démarrage et à la réapparition", "Munition wird beim Spielstart und Wiedereinstieg zuerst geleert");
            Add("All off = 0 rounds; set values add after clear", "Всё выключено = 0 патронов; заданные значения добавляются после обнуления", "Усе вимкнено = 0 набоїв; задані значення додаються після обнулення", "Tout désactivé = 0 cartouche ; les valeurs définies s'ajoutent après remise à zéro", "Alles aus = 0 Schuss; gesetzte Werte kommen nach dem Leeren dazu");
            Add("Selected kits are issued only when the player deploys", "Выбранные комплекты выдаются только при высадке игрока", "Вибрані комплекти видаються лише при висадці гравця", "Les kits choisis ne sont fournis qu'au déploiement du joueur", "Gewählte Kits werden nur beim Einsatz des Spielers ausgegeben");
            Add("Press a flag to edit all loadouts for that team", "Нажмите флаг, чтобы изменить всё снаряжение команды", "Натисніть прапор, щоб змінити все спорядження команди", "Appuyez sur un drapeau pour modifier tous les équipements de l'équipe", "Drücke eine Flagge, um alle Ausrüstungen dieses Teams zu bearbeiten");
            Add("Eligible players may join this team directly", "Подходящие игроки могут вступать в эту команду напрямую", "Придатні гравці можуть вступати до цієї команди напряму", "Les joueurs éligibles peuvent rejoindre cette équipe directement", "Berechtigte Spieler können diesem Team direkt beitreten");
            Add("New joiners enter the command queue for approval", "Новые игроки попадают в очередь на одобрение", "Нові гравці потрапляють у чергу на схвалення", "Les nouveaux arrivants passent en file d'attente pour approbation", "Neue Beitretende landen zur Genehmigung in der Warteschlange");
            Add("Approved vehicles spawn near the requesting player", "Одобренный транспорт появляется рядом с запросившим игроком", "Схвалений транспорт з'являється поруч із гравцем, що подав запит", "Les véhicules approuvés apparaissent près du demandeur", "Genehmigte Fahrzeuge erscheinen beim anfragenden Spieler");
            Add("Ask the host to configure the team vehicle pool.", "Попросите хоста настроить транспорт команды.", "Попросіть хоста налаштувати транспорт команди.", "Demandez à l'hôte de configurer le parc de véhicules.", "Bitte den Host, den Fahrzeugpool des Teams einzurichten.");
            Add("Stop returns players to the captured map-spawn anchor", "Остановка возвращает игроков к сохранённой точке появления карты", "Зупинка повертає гравців до збереженої точки появи карти", "L'arrêt ramène les joueurs au point d'apparition enregistré", "Der Stopp bringt Spieler zum gespeicherten Karten-Spawn zurück");
            Add("Team-spawn return restores the issued loadout", "Возврат на точку команды восстанавливает выданное снаряжение", "Повернення на точку команди відновлює видане спорядження", "Le retour au point d'équipe restaure l'équipement fourni", "Die Rückkehr zum Team-Spawn stellt die ausgegebene Ausrüstung wieder her");
            Add("Match live: select another kit above to change in place.", "Матч идёт: выберите другой комплект выше, чтобы сменить на месте.", "Матч триває: виберіть інший комплект вище, щоб змінити на місці.", "Match en cours : choisissez un autre kit ci-dessus pour le changer sur place.", "Match läuft: Wähle oben ein anderes Kit, um direkt zu wechseln.");
            Add("Load a previous setup instead of building the same game again.", "Загрузите прошлую настройку вместо повторной сборки той же игры.", "Завантажте попереднє налаштування замість повторного збирання тієї ж гри.", "Chargez une configuration précédente au lieu de tout refaire.", "Lade ein früheres Setup, statt dasselbe Spiel neu zu bauen.");
            Add("Your current setup is kept as Last Setup.", "Текущая настройка сохраняется как «Последняя настройка».", "Поточне налаштування зберігається як «Останнє налаштування».", "Votre configuration actuelle est conservée sous « Dernière configuration ».", "Deine aktuelle Konfiguration wird als „Letztes Setup“ behalten.");
            Add("Configure at least two teams to show victory progress.", "Настройте минимум две команды, чтобы показать прогресс к победе.", "Налаштуйте щонайменше дві команди, щоб показати прогрес до перемоги.", "Configurez au moins deux équipes pour afficher la progression.", "Richte mindestens zwei Teams ein, um den Siegfortschritt zu zeigen.");
            Add("Side moves a faction across the VS line. Flags and loadouts stay faction-owned.", "Сторона переносит фракцию через линию VS. Флаги и снаряжение остаются за фракцией.", "Сторона переносить фракцію через лінію VS. Прапори та спорядження лишаються за фракцією.", "Le camp déplace une faction de l'autre côté du VS. Drapeaux et équipements restent à la faction.", "Die Seite verschiebt eine Fraktion über die VS-Linie. Flaggen und Ausrüstungen bleiben bei der Fraktion.");
            Add("During an active match, blocked mod pages are hidden and cannot open.", "Во время матча заблокированные страницы модов скрыты и не открываются.", "Під час матчу заблоковані сторінки модів приховані й не відкриваються.", "Pendant un match, les pages de mods bloquées sont masquées et ne s'ouvrent pas.", "Während eines Matches sind gesperrte Mod-Seiten verborgen und lassen sich nicht öffnen.");
            Add("The original BoneMenu is restored when the match stops.", "Исходное BoneMenu восстанавливается после окончания матча.", "Початкове BoneMenu відновлюється після завершення матчу.", "Le BoneMenu d'origine est restauré à la fin du match.", "Das ursprüngliche BoneMenu wird wiederhergestellt, wenn das Match endet.");
            Add("Selecting a lobby joins it through LabFusion using its join code.", "Выбор лобби подключает вас через LabFusion по его коду.", "Вибір лобі підключає вас через LabFusion за його кодом.", "Choisir un salon vous y connecte via LabFusion avec son code.", "Ein Salon wird über LabFusion mit seinem Beitrittscode betreten.");
            Add("Press REFRESH SERVERS to load public GalriBex Fusion lobbies.", "Нажмите ОБНОВИТЬ СЕРВЕРЫ, чтобы загрузить публичные лобби GalriBex Fusion.", "Натисніть ОНОВИТИ СЕРВЕРИ, щоб завантажити публічні лобі GalriBex Fusion.", "Appuyez sur ACTUALISER LES SERVEURS pour charger les salons publics.", "Drücke SERVER AKTUALISIEREN, um öffentliche GalriBex-Fusion-Lobbys zu laden.");
            Add("Pair your GalriBex account to browse website packs.", "Привяжите аккаунт GalriBex, чтобы просматривать паки с сайта.", "Прив'яжіть обліковий запис GalriBex, щоб переглядати паки із сайту.", "Associez votre compte GalriBex pour parcourir les packs du site.", "Verknüpfe dein GalriBex-Konto, um Website-Pakete zu durchsuchen.");
            // 'Loadouts sync automatically' becomes 'Loadouts Sync Automatically'.
            Add("Loadouts sync automatically", "Снаряжение синхронизируется автоматически", "Спорядження синхронізується автоматично", "Les équipements se synchronisent automatiquement", "Ausrüstungen synchronisieren sich automatisch");
            Add("Country and community flags download once and stay cached offline. Upload community flags on galribex.org.", "Флаги стран и сообщества скачиваются один раз и остаются доступными офлайн. Загружайте флаги сообщества на milsimhub.example.", "Прапори країн і спільноти завантажуються один раз і лишаються доступними офлайн. Завантажуйте прапори спільноти на milsimhub.example.", "Les drapeaux de pays et de la communauté sont téléchargés une fois puis conservés hors ligne. Envoyez les vôtres sur milsimhub.example.", "Länder- und Community-Flaggen werden einmal geladen und offline zwischengespeichert. Lade eigene auf milsimhub.example hoch.");
            Add("Thanks for testing, breaking, reporting and improving the mod.", "Спасибо за тестирование, поломки, отчёты и улучшение мода.", "Дякуємо за тестування, поломки, звіти та покращення мода.", "Merci d'avoir testé, cassé, signalé et amélioré le mod.", "Danke fürs Testen, Kaputtmachen, Melden und Verbessern des Mods.");
            Add("Personal option to hide item grab dots", "Личная настройка: скрывать точки захвата предметов", "Особисте налаштування: приховувати точки захоплення предметів", "Option personnelle : masquer les points de préhension", "Persönliche Option: Greifpunkte ausblenden");
            // Seven pieces, so this line stays as written despite having no period.
            Add("Modern motion, status pills and transient overlays", "Современная анимация, индикаторы и всплывающие слои", "Сучасна анімація, індикатори та спливні шари", "Animations modernes, pastilles d'état et surcouches", "Moderne Bewegung, Status-Pillen und kurze Overlays");
            Add("Modern grab-pannable map with clear tactical orders", "Современная карта с перетаскиванием и понятными приказами", "Сучасна карта з перетягуванням і зрозумілими наказами", "Carte déplaçable moderne avec des ordres tactiques clairs", "Moderne, greifbar verschiebbare Karte mit klaren Befehlen");
            // Six pieces and 41 characters make this a label. 'Role-led' becomes 'Role-Led',
            // 'workspaces' becomes 'Workspaces' and 'and' stays lower-case.
            Add("Role-led Player, Squad and Host workspaces", "Рабочие области игрока, отделения и хоста", "Робочі області гравця, відділення та хоста", "Espaces Joueur, Escouade et Hôte selon le rôle", "Rollenbasierte Bereiche für Spieler, Trupp und Host");
            Add("Developer Simulation Board for live 3D system traces", "Панель симуляции разработчика с 3D-трассировкой систем", "Панель симуляції розробника з 3D-трасуванням систем", "Console de simulation pour les traces système 3D", "Entwickler-Simulationskonsole für 3D-Systemspuren");
            Add("Your own player flag, seen by everyone in the lobby", "Собственный флаг игрока, видный всем в лобби", "Власний прапор гравця, який бачать усі в лобі", "Votre propre drapeau de joueur, visible par tout le salon", "Deine eigene Spielerflagge, für alle in der Lobby sichtbar");
            Add("Russian and Ukrainian render with a real font fallback", "Русский и украинский теперь рисуются настоящим запасным шрифтом", "Російська та українська тепер малюються справжнім запасним шрифтом", "Le russe et l'ukrainien s'affichent avec une vraie police de secours", "Russisch und Ukrainisch werden mit einer echten Ersatzschrift gezeichnet");
            Add("Item grab dots stay hidden once you turn them off", "Точки захвата остаются скрытыми после отключения", "Точки захоплення лишаються прихованими після вимкнення", "Les points de préhension restent masqués une fois désactivés", "Greifpunkte bleiben ausgeblendet, sobald du sie abschaltest");
            // Commas are not sentence marks, so this five-piece line is title-cased word by word
            // around the slash.
            Add("Cleanup, clear bodies/wrecks, stop match", "Очистка, уборка тел и обломков, остановка матча", "Очищення, прибирання тіл і уламків, зупинка матчу", "Nettoyage, corps et épaves, arrêt du match", "Aufräumen, Leichen/Wracks entfernen, Match stoppen");
        }

        /// <summary>
        /// Rows for compact on-screen words: treatment target labels, controller input names, map
        /// marker labels, access messages and phrase fragments. Many are single words, which the
        /// label rule only capitalizes. It runs eighth in Build. Each fragment is its own key, so a
        /// caller must look up each part separately.
        /// </summary>
        private static void SeedSurfaces()
        {
            Add("Treating", "Лечение", "Лікування", "Soins sur", "Behandelt");
            Add("Teammate", "Союзник", "Союзник", "Coéquipier", "Teamkamerad");
            Add("Yourself", "Себя", "Себе", "Vous-même", "Dich selbst");
            Add("To", "Кому", "Кому", "Sur", "An");
            Add("Thorax", "Грудь", "Груди", "Thorax", "Brustkorb");
            Add("CPR", "СЛР", "СЛР", "RCP", "HLW");
            Add("Menu", "Меню", "Меню", "Menu", "Menü");
            Add("Trackpad", "Тачпад", "Тачпад", "Pavé tactile", "Trackpad");
            Add("Stick", "Стик", "Стік", "Joystick", "Stick");
            Add("Click", "Нажать", "Натиснути", "Cliquer", "Klicken");
            Add("Click stick", "Нажать стик", "Натиснути стік", "Cliquer le joystick", "Stick klicken");
            Add("Click trackpad", "Нажать тачпад", "Натиснути тачпад", "Cliquer le pavé", "Trackpad klicken");
            Add("Hold", "Удерживать", "Утримувати", "Maintenir", "Halten");
            Add("Hold menu", "Удерживать меню", "Утримувати меню", "Maintenir Menu", "Menü halten");
            Add("Menu + trackpad", "Меню + тачпад", "Меню + тачпад", "Menu + pavé tactile", "Menü + Trackpad");
            // Add stores each column as passed, so the English 'Left' and its lower-case
            // translations keep their differing casing.
            Add("Left", "левый", "лівий", "gauche", "links");
            Add("Right", "правый", "правий", "droite", "rechts");
            Add("Ally", "Союзник", "Союзник", "Allié", "Verbündeter");
            Add("Caution", "Осторожно", "Обережно", "Prudence", "Vorsicht");
            Add("Edge", "Край", "Край", "Bord", "Rand");
            Add("Rally", "Сбор", "Збір", "Ralliement", "Sammelpunkt");
            Add("Pan", "Панорама", "Панорама", "Déplacement", "Verschieben");
            Add("Pan Mode", "Режим панорамы", "Режим панорами", "Mode déplacement", "Verschiebemodus");
            Add("Map pan mode", "Режим панорамы карты", "Режим панорами карти", "Mode déplacement de la carte", "Karten-Verschiebemodus");
            Add("Enemy Spawn", "Точка появления врага", "Точка появи ворога", "Apparition ennemie", "Feind-Spawn");
            Add("Obj", "Цель", "Ціль", "Obj", "Ziel");
            Add("You", "Вы", "Ви", "Vous", "Du");
            // Six pieces, so the English text becomes 'Join a Team to Place Orders'. 'a' and 'to'
            // are minor and past offset 0.
            Add("Join a team to place orders", "Вступите в команду, чтобы отдавать приказы", "Приєднайтеся до команди, щоб віддавати накази", "Rejoignez une équipe pour donner des ordres", "Tritt einem Team bei, um Befehle zu geben");
            Add("Join a team to place markers", "Вступите в команду, чтобы ставить метки", "Приєднайтеся до команди, щоб ставити позначки", "Rejoignez une équipe pour poser des marqueurs", "Tritt einem Team bei, um Marker zu setzen");
            Add("Marker armed", "Метка готова", "Позначка готова", "Marqueur armé", "Marker bereit");
            // Six pieces, so it becomes 'Marker Appears In a Random Spot'.
            Add("Marker appears in a random spot", "Метка появляется в случайном месте", "Позначка з'являється у випадковому місці", "Le marqueur apparaît au hasard", "Marker erscheint an zufälliger Stelle");
            Add("There is something that way", "Там что-то есть", "Там щось є", "Il y a quelque chose par là", "Da ist etwas in dieser Richtung");
            Add("Who is on my team", "Кто в моей команде", "Хто в моїй команді", "Qui est dans mon équipe", "Wer in meinem Team ist");
            // The period makes this a sentence. The English text and the proper names inside it
            // are stored as written.
            Add("This Steam account cannot access the GalriBex Milsim System.", "Этот аккаунт Steam не имеет доступа к GalriBex Milsim System.", "Цей акаунт Steam не має доступу до GalriBex Milsim System.", "Ce compte Steam ne peut pas accéder à GalriBex Milsim System.", "Dieses Steam-Konto hat keinen Zugriff auf das GalriBex Milsim System.");
            Add("Every GalriBex feature is disabled. BONELAB and your other mods are unaffected.", "Все функции GalriBex отключены. BONELAB и другие моды не затронуты.", "Усі функції GalriBex вимкнено. BONELAB та інші моди не зачеплено.", "Toutes les fonctions GalriBex sont désactivées. BONELAB et vos autres mods ne sont pas affectés.", "Alle GalriBex-Funktionen sind deaktiviert. BONELAB und deine anderen Mods bleiben unberührt.");
            Add("Contact the GalriBex team if you believe this is a mistake.", "Свяжитесь с командой GalriBex, если считаете это ошибкой.", "Зв'яжіться з командою GalriBex, якщо вважаєте це помилкою.", "Contactez l'équipe GalriBex si vous pensez qu'il s'agit d'une erreur.", "Wende dich an das GalriBex-Team, wenn du das für einen Fehler hältst.");
            Add("My Loadouts", "Моё снаряжение", "Моє спорядження", "Mes équipements", "Meine Ausrüstungen");
            Add("Yours", "Ваше", "Ваше", "Le vôtre", "Deins");
            Add("Level", "Уровень", "Рівень", "Niveau", "Level");
            Add("Movement", "Движение", "Рух", "Déplacement", "Bewegung");
            Add("Issue", "Проблема", "Проблема", "Problème", "Problem");
            Add("Issues", "Проблемы", "Проблеми", "Problèmes", "Probleme");
            Add("Unknown host", "Неизвестный хост", "Невідомий хост", "Hôte inconnu", "Unbekannter Host");
            Add("Unknown map", "Неизвестная карта", "Невідома карта", "Carte inconnue", "Unbekannte Karte");
            Add("All players", "Все игроки", "Усі гравці", "Tous les joueurs", "Alle Spieler");
            Add("Setting up", "Настройка", "Налаштування", "Configuration de", "Einrichtung von");
            Add("Using", "Используется", "Використовується", "Utilise", "Verwendet");
            Add("Command", "Команда", "Команда", "Ordre", "Befehl");
            Add("SL does", "Командир делает", "Командир робить", "Le chef fait", "Truppführer macht");
            Add("Unl", "Безл", "Безл", "Illim", "Unbegr");
            Add("Avtr", "Автр", "Автр", "Avtr", "Avtr");
            Add("More SL commands can live here later.", "Позже здесь появятся другие команды командира.", "Пізніше тут з'являться інші команди командира.", "D'autres ordres du chef pourront vivre ici plus tard.", "Weitere Truppführer-Befehle können später hier stehen.");
            Add("After these are reviewed", "После их рассмотрения", "Після їх розгляду", "Une fois ces demandes traitées", "Nach deren Prüfung");
            Add("A lobby invite is also waiting", "Также ожидает приглашение в лобби", "Також очікує запрошення до лобі", "Une invitation au salon attend aussi", "Eine Lobby-Einladung wartet ebenfalls");
            Add("A vehicle request is also waiting", "Также ожидает запрос транспорта", "Також очікує запит транспорту", "Une demande de véhicule attend aussi", "Eine Fahrzeuganfrage wartet ebenfalls");
            Add("Confirm & back to dashboard", "Подтвердить и вернуться на панель", "Підтвердити й повернутися на панель", "Confirmer et retour au tableau de bord", "Bestätigen & zurück zur Übersicht");
            Add("Side lives active", "Жизни стороны включены", "Життя сторони увімкнено", "Vies du camp actives", "Seiten-Leben aktiv");
            Add("Unlimited lives", "Неограниченные жизни", "Необмежені життя", "Vies illimitées", "Unbegrenzte Leben");
            Add("Host rules sync to all players", "Правила хоста синхронизируются со всеми", "Правила хоста синхронізуються з усіма", "Les règles de l'hôte se synchronisent à tous", "Host-Regeln gelten für alle Spieler");
            // A hyphen ends a match, so this becomes 'Ownership-Aware Cleanup May Be Limited'.
            Add("Ownership-aware cleanup may be limited", "Очистка с учётом владельца может быть ограничена", "Очищення з урахуванням власника може бути обмежене", "Le nettoyage tenant compte du propriétaire peut être limité", "Besitzerbewusstes Aufräumen kann eingeschränkt sein");
            // Seven pieces, so this row is left as written. The next row begins lower-case and
            // contains a period, so it is also unchanged, and each is a separate key.
            Add("Only hosts running this mod with website", "Только хосты с этим модом и включённой", "Лише хости з цим модом і ввімкненою", "Seuls les hôtes utilisant ce mod avec la", "Nur Hosts mit diesem Mod und aktivierter");
            // The period alone makes this a sentence, so its lower-case start is kept in the
            // English table.
            Add("sync enabled publish their lobby here.", "синхронизацией с сайтом публикуют своё лобби здесь.", "синхронізацією із сайтом публікують своє лобі тут.", "synchronisation du site publient leur salon ici.", "Website-Synchronisierung veröffentlichen ihre Lobby hier.");
            Add("and choose Pair a Device.", "и выберите «Привязать устройство».", "і виберіть «Прив'язати пристрій».", "et choisissez « Associer un appareil ».", "und wähle „Gerät koppeln“.");
        }

        /// <summary>
        /// Rows for mod state, version and update labels, account pairing, sync, settings group
        /// subtitles and credits headings. It runs seventh in Build. Its proper names are stored
        /// identically in all columns where the translations repeat them.
        /// </summary>
        private static void SeedSystem()
        {
            Add("Mod Enabled", "Мод включён", "Мод увімкнено", "Mod activé", "Mod aktiviert");
            Add("Milsim System", "Система Milsim", "Система Milsim", "Système Milsim", "Milsim-System");
            Add("GalriBex Milsim System", "GalriBex Milsim System", "GalriBex Milsim System", "GalriBex Milsim System", "GalriBex Milsim System");
            Add("Installed version", "Установленная версия", "Встановлена версія", "Version installée", "Installierte Version");
            Add("Update status", "Статус обновления", "Статус оновлення", "État de la mise à jour", "Update-Status");
            Add("Update Ready", "Обновление готово", "Оновлення готове", "Mise à jour prête", "Update bereit");
            Add("Update", "Обновление", "Оновлення", "Mise à jour", "Update");
            Add("Changelog", "Список изменений", "Список змін", "Journal des modifications", "Änderungsprotokoll");
            Add("Available to", "Доступно для", "Доступно для", "Disponible pour", "Verfügbar für");
            Add("Pack", "Пак", "Пак", "Pack", "Paket");
            Add("Slot", "Слот", "Слот", "Emplacement", "Slot");
            Add("Update / Changelog", "Обновление / список изменений", "Оновлення / список змін", "Mise à jour / journal", "Update / Änderungen");
            Add("What's New", "Что нового", "Що нового", "Nouveautés", "Neuerungen");
            Add("Detected Mod Page", "Обнаружена страница мода", "Виявлено сторінку мода", "Page de mod détectée", "Mod-Seite erkannt");
            Add("Optional Mod Notice", "Уведомление о необязательном моде", "Сповіщення про необов'язковий мод", "Avis de mod optionnel", "Hinweis zu optionalem Mod");
            Add("Optional compatibility notice", "Уведомление о совместимости", "Сповіщення про сумісність", "Avis de compatibilité", "Kompatibilitätshinweis");
            Add("Configuration Blocked", "Настройка заблокирована", "Налаштування заблоковано", "Configuration bloquée", "Konfiguration gesperrt");
            Add("Pair Account", "Привязать аккаунт", "Прив'язати обліковий запис", "Associer le compte", "Konto verknüpfen");
            Add("Pair a GalriBex Account", "Привяжите аккаунт GalriBex", "Прив'яжіть обліковий запис GalriBex", "Associez un compte GalriBex", "GalriBex-Konto verknüpfen");
            Add("Check Pairing", "Проверить привязку", "Перевірити прив'язку", "Vérifier l'association", "Kopplung prüfen");
            Add("Open Account Pairing", "Открыть привязку аккаунта", "Відкрити прив'язку облікового запису", "Ouvrir l'association de compte", "Kontokopplung öffnen");
            Add("Open General Settings", "Открыть общие настройки", "Відкрити загальні налаштування", "Ouvrir les réglages généraux", "Allgemeine Einstellungen öffnen");
            Add("Pairing and servers", "Привязка и серверы", "Прив'язка та сервери", "Association et serveurs", "Kopplung und Server");
            Add("Sync and diagnostics", "Синхронизация и диагностика", "Синхронізація та діагностика", "Synchronisation et diagnostics", "Synchronisierung und Diagnose");
            Add("Live GalriBex Lobbies", "Активные лобби GalriBex", "Активні лобі GalriBex", "Salons GalriBex en direct", "Aktive GalriBex-Lobbys");
            Add("GalriBex Server Browser", "Список серверов GalriBex", "Список серверів GalriBex", "Navigateur de serveurs GalriBex", "GalriBex-Serverliste");
            Add("Comfort and ballistics", "Комфорт и баллистика", "Комфорт і балістика", "Confort et balistique", "Komfort und Ballistik");
            Add("Acoustics and ambience", "Акустика и атмосфера", "Акустика та атмосфера", "Acoustique et ambiance", "Akustik und Atmosphäre");
            Add("Combat Sound Enhancer", "Улучшение звуков боя", "Покращення звуків бою", "Amélioration des sons de combat", "Kampfklang-Verbesserung");
            Add("Feedback and render mode", "Отклик и режим отрисовки", "Відгук і режим відтворення", "Retour et mode de rendu", "Rückmeldung und Rendermodus");
            Add("Cinematic Mode", "Кинематографический режим", "Кінематографічний режим", "Mode cinématique", "Kinomodus");
            Add("Remove retained trails and volumes", "Убрать оставшиеся следы и объёмы", "Прибрати залишкові сліди та об'єми", "Retirer les traces et volumes résiduels", "Zurückgebliebene Spuren und Volumen entfernen");
            // Four pieces and no sentence marks, so it becomes 'Flow, Combat, Medical, Spawn'. The
            // commas are copied through.
            Add("Flow, combat, medical, spawn", "Ход игры, бой, медицина, появление", "Хід гри, бій, медицина, поява", "Déroulement, combat, médical, apparition", "Ablauf, Kampf, Medizin, Spawn");
            Add("Changes apply immediately", "Изменения применяются сразу", "Зміни застосовуються одразу", "Les changements s'appliquent aussitôt", "Änderungen gelten sofort");
            Add("Creators, ideas and testing", "Создатели, идеи и тестирование", "Творці, ідеї та тестування", "Créateurs, idées et tests", "Ersteller, Ideen und Tests");
            Add("Main Creator", "Главный создатель", "Головний творець", "Créateur principal", "Hauptentwickler");
            Add("Ideas", "Идеи", "Ідеї", "Idées", "Ideen");
            Add("Testing", "Тестирование", "Тестування", "Tests", "Tests");
            Add("Impact Sound Effects", "Звуки попаданий", "Звуки влучань", "Effets sonores d'impact", "Aufprall-Soundeffekte");
            // A match cannot start with a digit, so '3' is copied and 'D' is matched alone and
            // left upper-case. The result is 'Live 3D System Visualization'.
            Add("Live 3D system visualization", "Живая 3D-визуализация системы", "Жива 3D-візуалізація системи", "Visualisation 3D en direct", "Live-3D-Systemvisualisierung");
            // 'Public release is enabled' becomes 'Public Release Is Enabled'.
            Add("Public release is enabled", "Публичный выпуск включён", "Публічний випуск увімкнено", "La publication publique est activée", "Öffentliche Veröffentlichung ist aktiv");
            Add("Private lock active", "Приватная блокировка активна", "Приватне блокування активне", "Verrouillage privé actif", "Private Sperre aktiv");
            Add("Dev IDs", "ID разработчиков", "ID розробників", "ID développeurs", "Entwickler-IDs");
            Add("Restart BONELAB to finish", "Перезапустите BONELAB для завершения", "Перезапустіть BONELAB для завершення", "Redémarrez BONELAB pour terminer", "BONELAB neu starten zum Abschließen");
            Add("Running", "Работает", "Працює", "En cours", "Läuft");
        }

        /// <summary>
        /// Rows for teams, sides, factions, flags, loadouts, kits, ammunition, avatars, whitelists,
        /// vehicles and content packs. It runs fourth in Build, after SeedMatch. Most of its keys
        /// are short nouns, which pass through EnglishMenuLabel unchanged or only gain a leading
        /// capital.
        /// </summary>
        private static void SeedTeamsAndKits()
        {
            Add("Team", "Команда", "Команда", "Équipe", "Team");
            Add("Teams", "Команды", "Команди", "Équipes", "Teams");
            Add("Active Teams", "Активные команды", "Активні команди", "Équipes actives", "Aktive Teams");
            Add("All Teams", "Все команды", "Усі команди", "Toutes les équipes", "Alle Teams");
            Add("Edit Teams", "Изменить команды", "Змінити команди", "Modifier les équipes", "Teams bearbeiten");
            Add("Teams & Loadout", "Команды и снаряжение", "Команди та спорядження", "Équipes et équipement", "Teams & Ausrüstung");
            Add("Teams & Loadouts", "Команды и снаряжение", "Команди та спорядження", "Équipes et équipements", "Teams & Ausrüstungen");
            Add("Teams & kits", "Команды и комплекты", "Команди та комплекти", "Équipes et kits", "Teams & Kits");
            Add("Team Loadouts", "Снаряжение команды", "Спорядження команди", "Équipements de l'équipe", "Team-Ausrüstungen");
            Add("Team Avatars", "Аватары команды", "Аватари команди", "Avatars de l'équipe", "Team-Avatare");
            Add("Team Vehicles", "Транспорт команды", "Транспорт команди", "Véhicules de l'équipe", "Team-Fahrzeuge");
            Add("Team Spawn", "Точка появления команды", "Точка появи команди", "Point d'apparition de l'équipe", "Team-Spawn");
            Add("Team Spawns", "Точки появления команд", "Точки появи команд", "Points d'apparition des équipes", "Team-Spawns");
            Add("Select Team Flag", "Выбрать флаг команды", "Вибрати прапор команди", "Choisir le drapeau", "Team-Flagge wählen");
            Add("Lock Team", "Закрыть команду", "Закрити команду", "Verrouiller l'équipe", "Team sperren");
            Add("Unlock Team", "Открыть команду", "Відкрити команду", "Déverrouiller l'équipe", "Team entsperren");
            // 'Lock or unlock your team' becomes 'Lock Or Unlock Your Team'.
            Add("Lock or unlock your team", "Закрыть или открыть команду", "Закрити або відкрити команду", "Verrouiller ou déverrouiller l'équipe", "Team sperren oder entsperren");
            Add("Unassigned", "Без команды", "Без команди", "Non assigné", "Nicht zugewiesen");
            Add("Unassigned Players", "Игроки без команды", "Гравці без команди", "Joueurs non assignés", "Nicht zugewiesene Spieler");
            Add("Assigned", "Назначено", "Призначено", "Assigné", "Zugewiesen");
            Add("Needs Team", "Нужна команда", "Потрібна команда", "Équipe requise", "Team fehlt");
            Add("No Team", "Нет команды", "Немає команди", "Sans équipe", "Kein Team");
            Add("Neutral", "Нейтральный", "Нейтральний", "Neutre", "Neutral");
            Add("Enemy", "Противник", "Противник", "Ennemi", "Feind");
            Add("Attack", "Атака", "Атака", "Attaque", "Angriff");
            Add("Defend", "Оборона", "Оборона", "Défense", "Verteidigung");
            Add("Side", "Сторона", "Сторона", "Camp", "Seite");
            Add("Sides", "Стороны", "Сторони", "Camps", "Seiten");
            Add("Sides and core rules", "Стороны и основные правила", "Сторони та основні правила", "Camps et règles de base", "Seiten und Grundregeln");
            Add("Faction", "Фракция", "Фракція", "Faction", "Fraktion");
            Add("Factions", "Фракции", "Фракції", "Factions", "Fraktionen");
            Add("Flag", "Флаг", "Прапор", "Drapeau", "Flagge");
            Add("Friendly fire", "Огонь по своим", "Вогонь по своїх", "Tir allié", "Eigenbeschuss");
            Add("Loadout", "Снаряжение", "Спорядження", "Équipement", "Ausrüstung");
            Add("Loadouts", "Снаряжение", "Спорядження", "Équipements", "Ausrüstungen");
            Add("Edit Loadouts", "Изменить снаряжение", "Змінити спорядження", "Modifier les équipements", "Ausrüstungen bearbeiten");
            Add("Edit Loadouts For", "Изменить снаряжение для", "Змінити спорядження для", "Modifier les équipements de", "Ausrüstungen bearbeiten für");
            Add("Select a Loadout", "Выберите снаряжение", "Виберіть спорядження", "Choisissez un équipement", "Ausrüstung wählen");
            Add("Select a Team", "Выберите команду", "Виберіть команду", "Choisissez une équipe", "Team wählen");
            Add("Select a Vehicle", "Выберите транспорт", "Виберіть транспорт", "Choisissez un véhicule", "Fahrzeug wählen");
            Add("Pick a Team", "Выберите команду", "Виберіть команду", "Choisissez une équipe", "Team wählen");
            Add("No Loadout", "Нет снаряжения", "Немає спорядження", "Aucun équipement", "Keine Ausrüstung");
            // Words already written with a capital, such as 'From', stay capitalized, because the
            // minor-word rule only skips raising and never lowers.
            Add("New Loadout From Held Items", "Новое снаряжение из взятого", "Нове спорядження зі взятого", "Nouvel équipement depuis les objets tenus", "Neue Ausrüstung aus gehaltenen Objekten");
            Add("Loadout Pack", "Пак снаряжения", "Пак спорядження", "Pack d'équipement", "Ausrüstungspaket");
            Add("Loadout Ammo", "Боеприпасы снаряжения", "Боєприпаси спорядження", "Munitions de l'équipement", "Ausrüstungsmunition");
            Add("Loadout Avatar", "Аватар снаряжения", "Аватар спорядження", "Avatar de l'équipement", "Ausrüstungs-Avatar");
            Add("Kit", "Комплект", "Комплект", "Kit", "Kit");
            Add("No Kit", "Нет комплекта", "Немає комплекту", "Aucun kit", "Kein Kit");
            Add("Choose a kit", "Выберите комплект", "Виберіть комплект", "Choisissez un kit", "Kit wählen");
            Add("Choose Your Kit", "Выберите свой комплект", "Виберіть свій комплект", "Choisissez votre kit", "Wähle dein Kit");
            Add("Read-only issued kit", "Выданный комплект, только чтение", "Виданий комплект, лише читання", "Kit fourni, lecture seule", "Ausgegebenes Kit, schreibgeschützt");
            Add("Issued items", "Выданные предметы", "Видані предмети", "Objets fournis", "Ausgegebene Gegenstände");
            // 'Kit selection applies immediately' becomes 'Kit Selection Applies Immediately'.
            Add("Kit selection applies immediately", "Выбор комплекта применяется сразу", "Вибір комплекту застосовується одразу", "Le choix du kit s'applique aussitôt", "Kit-Auswahl gilt sofort");
            // Title-casing raises the supplied lower-case 'is', so the English display is
            // 'Deployed Kit Is Read-Only'.
            Add("Deployed Kit is Read-Only", "Выданный комплект нельзя менять", "Виданий комплект не можна змінювати", "Le kit déployé est en lecture seule", "Eingesetztes Kit ist schreibgeschützt");
            Add("Carried weight", "Переносимый вес", "Перенесена вага", "Poids transporté", "Getragenes Gewicht");
            Add("Ammo", "Боеприпасы", "Боєприпаси", "Munitions", "Munition");
            Add("Ammunition", "Боеприпасы", "Боєприпаси", "Munitions", "Munition");
            Add("Avatar", "Аватар", "Аватар", "Avatar", "Avatar");
            Add("Avatars", "Аватары", "Аватари", "Avatars", "Avatare");
            Add("BoneMenu Whitelist", "Белый список BoneMenu", "Білий список BoneMenu", "Liste blanche BoneMenu", "BoneMenu-Whitelist");
            Add("Whitelist", "Белый список", "Білий список", "Liste blanche", "Whitelist");
            Add("Exception", "Исключение", "Виняток", "Exception", "Ausnahme");
            Add("Exceptions", "Исключения", "Винятки", "Exceptions", "Ausnahmen");
            Add("No Member Exceptions", "Нет исключений для участников", "Немає винятків для учасників", "Aucune exception de membre", "Keine Mitglieder-Ausnahmen");
            Add("Vehicle", "Транспорт", "Транспорт", "Véhicule", "Fahrzeug");
            Add("Vehicles", "Транспорт", "Транспорт", "Véhicules", "Fahrzeuge");
            Add("Vehicle Spawn", "Появление транспорта", "Поява транспорту", "Apparition du véhicule", "Fahrzeug-Spawn");
            Add("Saved Vehicles", "Сохранённый транспорт", "Збережений транспорт", "Véhicules enregistrés", "Gespeicherte Fahrzeuge");
            Add("Installed Packs", "Установленные паки", "Встановлені паки", "Packs installés", "Installierte Pakete");
            Add("Website Packs", "Паки с сайта", "Паки із сайту", "Packs du site", "Website-Pakete");
            Add("Refresh Website Packs", "Обновить паки с сайта", "Оновити паки із сайту", "Actualiser les packs du site", "Website-Pakete aktualisieren");
            Add("Refresh Players", "Обновить игроков", "Оновити гравців", "Actualiser les joueurs", "Spieler aktualisieren");
            Add("Refresh Servers", "Обновить серверы", "Оновити сервери", "Actualiser les serveurs", "Server aktualisieren");
            Add("Content and assignments", "Контент и назначения", "Контент і призначення", "Contenu et affectations", "Inhalte und Zuweisungen");
            Add("Set what teams and kits players can choose.", "Определите, какие команды и комплекты доступны игрокам.", "Визначте, які команди та комплекти доступні гравцям.", "Définissez les équipes et kits que les joueurs peuvent choisir.", "Lege fest, welche Teams und Kits Spieler wählen können.");
        }

        /// <summary>
        /// Rows for map screens, objectives, capture points and radius, spawn rules and protection,
        /// and coverage settings. It runs fifth in Build, before SeedMedical.
        /// </summary>
        private static void SeedWorldAndObjectives()
        {
            Add("Map", "Карта", "Карта", "Carte", "Karte");
            Add("Map Setup", "Настройка карты", "Налаштування карти", "Configuration de la carte", "Karten-Einrichtung");
            Add("Tactical map", "Тактическая карта", "Тактична карта", "Carte tactique", "Taktische Karte");
            // 'Open map & score' becomes 'Open Map & Score'.
            Add("Open map & score", "Открыть карту и счёт", "Відкрити карту та рахунок", "Ouvrir carte et score", "Karte & Punkte öffnen");
            Add("Allied positions", "Позиции союзников", "Позиції союзників", "Positions alliées", "Verbündete Positionen");
            // 'Grab to pan' becomes 'Grab to Pan', since 'to' is minor and past offset 0.
            Add("Grab to pan", "Схватите, чтобы двигать", "Схопіть, щоб рухати", "Attrapez pour déplacer", "Greifen zum Verschieben");
            Add("Tap to mark", "Коснитесь, чтобы отметить", "Торкніться, щоб позначити", "Touchez pour marquer", "Tippen zum Markieren");
            Add("Objective", "Цель", "Ціль", "Objectif", "Ziel");
            Add("Objectives", "Цели", "Цілі", "Objectifs", "Ziele");
            Add("Objectives and spawns", "Цели и точки появления", "Цілі та точки появи", "Objectifs et apparitions", "Ziele und Spawns");
            Add("Objectives, Map & Teams", "Цели, карта и команды", "Цілі, карта та команди", "Objectifs, carte et équipes", "Ziele, Karte & Teams");
            Add("Objective Capture", "Захват цели", "Захоплення цілі", "Capture d'objectif", "Zieleroberung");
            Add("Overall Progress to Victory", "Общий прогресс к победе", "Загальний прогрес до перемоги", "Progression vers la victoire", "Fortschritt zum Sieg");
            Add("Capture Point", "Точка захвата", "Точка захоплення", "Point de capture", "Eroberungspunkt");
            Add("Capture Points", "Точки захвата", "Точки захоплення", "Points de capture", "Eroberungspunkte");
            Add("Capture Radius", "Радиус захвата", "Радіус захоплення", "Rayon de capture", "Eroberungsradius");
            Add("Points", "Точки", "Точки", "Points", "Punkte");
            Add("Placed", "Размещено", "Розміщено", "Placé", "Platziert");
            // 'Owned by' becomes 'Owned By', because 'by' is not one of the five minor words.
            Add("Owned by", "Принадлежит", "Належить", "Détenu par", "Gehalten von");
            Add("Preview objective and spawn layout", "Предпросмотр целей и точек появления", "Попередній перегляд цілей і точок появи", "Aperçu des objectifs et apparitions", "Vorschau von Zielen und Spawns");
            Add("Spawn", "Точка появления", "Точка появи", "Point d'apparition", "Spawnpunkt");
            Add("Spawns", "Точки появления", "Точки появи", "Points d'apparition", "Spawnpunkte");
            Add("Spawn Rules", "Правила появления", "Правила появи", "Règles d'apparition", "Spawn-Regeln");
            Add("Spawn Protection", "Защита при появлении", "Захист при появі", "Protection à l'apparition", "Spawnschutz");
            Add("Exclusion", "Исключение", "Виняток", "Exclusion", "Sperrzone");
            Add("Radius", "Радиус", "Радіус", "Rayon", "Radius");
            Add("Per side", "На сторону", "На сторону", "Par camp", "Pro Seite");
            Add("Delay", "Задержка", "Затримка", "Délai", "Verzögerung");
            // 'Shared and faction coverage' becomes 'Shared and Faction Coverage'.
            Add("Shared and faction coverage", "Общее и фракционное покрытие", "Спільне та фракційне покриття", "Couverture partagée et par faction", "Geteilte und Fraktionsabdeckung");
        }
    }
}
