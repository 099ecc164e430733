/*
 * Draws the mod's IMGUI settings window and runs the per-tick siege bookkeeping. MenuWindow is the
 * window function. It builds the section index on first use, captures a pending key binding, then
 * draws a search bar and a section list showing how many entries are changed. The right pane shows
 * search hits, the presets-and-profiles page or one section's options, and each option row is
 * drawn by DrawOption. Presets, profiles and resets all write config entries inside Batch and
 * report through MenuMsg, while m_edit keeps float text drafts until a page switch, slider move or
 * reset. SiegeTick advances both teams' siege lists, and SiegeFree decides which fighters may join
 * a new siege.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain
    {
        // клавиша назначается нажатием, не печатанием: ловим любую клавишу, пока ждём.
        private void MenuWindow(int id)
        {
            // The index is built on the first draw only, because this window function runs on
            // every IMGUI event.
            if (m_sections == null) BuildMenuIndex();
            // The presets page is inserted once at index 1, right after the first section; the
            // Contains check stops repeated calls from adding it again.
            if (!m_sections.Contains(PresetTab)) m_sections.Insert(1, PresetTab);   // раздел «Наборы и профили» сразу с Главным
            // While a binding is pending, the first KeyDown with a real key code completes it,
            // whatever control has focus.
            if (m_waitKey != null && Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.None)
            {
                // Escape writes back the old value, so the binding stays as it was but the wait
                // still ends.
                m_waitKey.Value = Event.current.keyCode == KeyCode.Escape ? m_waitKey.Value : Event.current.keyCode;
                m_waitKey = null;
                // Consuming the event stops the same key press from also reaching the search field
                // or other controls this frame.
                Event.current.Use();
            }

            // поиск настройки по всему моду
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("Поиск:"), m_mName, GUILayout.Width(52));
            // If m_search is null, the field returns an empty string that differs from it, so the
            // next line turns it into "" and the Length checks below stay valid.
            string nq = GUILayout.TextField(m_search ?? "", GUILayout.MinWidth(200));
            // Any change to the query scrolls back to the top, because the old offset belonged to
            // a different list.
            if (nq != m_search) { m_search = nq; m_menuScroll = Vector2.zero; }
            if (m_search.Length > 0 && GUILayout.Button(new GUIContent("✕", Loc.T("Очистить поиск.")), GUILayout.Width(26)))
            {
                // Keyboard focus is cleared as well, so the text field stops editing and shows the
                // emptied query.
                m_search = ""; GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(180));
            for (int i = 0; i < m_sections.Count; i++)
            {
                string section = m_sections[i];
                string name, rus;
                // Only QuickTab and PresetTab go through Loc.T; other sections use their s_secRu
                // title or, without one, the raw section key.
                name = section == QuickTab || section == PresetTab ? Loc.T(section)
                    : s_secRu.TryGetValue(section, out rus) ? rus : section;
                List<ConfigEntryBase> secEntries0;
                if (m_bySection.TryGetValue(section, out secEntries0))
                {
                    int changedHere = 0;
                    foreach (ConfigEntryBase e in secEntries0) if (IsChanged(e)) changedHere++;
                    // Example: if three entries in this section differ from their defaults, the
                    // button reads "<title>  •3". The QuickTab button never gets a count.
                    if (changedHere > 0 && section != QuickTab) name += "  •" + changedHere;   // педантично: что отклонено от нормы - видно
                }
                // While a search is shown, no section button is highlighted, because the right
                // pane then lists hits from every section.
                bool on = i == m_menuTab && m_search.Length == 0;
                if (GUILayout.Button(name, on ? m_mTabOn : m_mTab, GUILayout.Height(24)))
                {
                    m_menuTab = i;
                    m_menuScroll = Vector2.zero;
                    // Choosing a section also ends any search, so the pane below shows that
                    // section.
                    m_search = "";
                    m_edit.Clear();   // переключили страницу - черновики полей ввода забываем
                }
            }
            GUILayout.FlexibleSpace();
            bool nowPaused = GUILayout.Toggle(m_paused, new GUIContent(Loc.T(" Пауза игры"), Loc.T("Остановить бой, пока открыто это окно.")), GUILayout.Height(20));
            // Pausing sets Time.timeScale to 0, and unpausing restores m_savedTimeScale rather
            // than 1, so a non-default game speed comes back.
            if (nowPaused != m_paused) { m_paused = nowPaused; Time.timeScale = nowPaused ? 0f : m_savedTimeScale; }
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            // The clamp stops m_menuTab from indexing past the list if it is larger than the
            // current section count.
            string shownSection = m_sections[Mathf.Clamp(m_menuTab, 0, m_sections.Count - 1)];
            List<ConfigEntryBase> secEntries = null;
            if (m_search.Length > 0)   // поиск - по всем разделам сразу
            {
                GUILayout.Label(Loc.T("Найдено по «") + m_search + "»", m_mTitle);
                secEntries = new List<ConfigEntryBase>();
                // Matching ignores case: the query and every candidate text are lowercased with
                // the invariant culture.
                string q = m_search.ToLowerInvariant();
                foreach (var e in AllEntries().Values)
                {
                    string sk = e.Definition.Section + "/" + e.Definition.Key;
                    // These five entries are never listed as search hits; they are reachable only
                    // from their own section pages.
                    if (sk == "10_Wounded/ReviveHealth" || sk == "0_General/ToggleKey" || sk == "0_General/DebugKey" || sk == "5_Comms/BubbleKey" || sk == "12_Player/HelpKey") continue;
                    string hint; string nm = OptName(e, out hint);
                    // An entry matches when the query appears in its display name, its hint or its
                    // raw config key.
                    if (nm.ToLowerInvariant().Contains(q) || hint.ToLowerInvariant().Contains(q) || e.Definition.Key.ToLowerInvariant().Contains(q)) secEntries.Add(e);
                }
                m_menuScroll = GUILayout.BeginScrollView(m_menuScroll);
                if (secEntries.Count == 0)
                    GUILayout.Label(Loc.T("Ничего не найдено."), m_mHint);
                // Hits are drawn with their section title prefixed, because they come from several
                // sections.
                foreach (var e in secEntries) DrawOption(e, true);
                GUILayout.EndScrollView();
            }
            else if (shownSection == PresetTab)
            {
                // раздел сам прокручивается: на маленьком окне не помещается
                GUILayout.Label(Loc.T("Наборы и профили"), m_mTitle);
                m_menuScroll = GUILayout.BeginScrollView(m_menuScroll);
                DrawPresetTab();
                GUILayout.EndScrollView();
            }
            else
            {
                string secTitle;
                GUILayout.Label(shownSection == QuickTab ? Loc.T("Главные переключатели") : (s_secRu.TryGetValue(shownSection, out secTitle) ? secTitle : shownSection), m_mTitle);
                m_menuScroll = GUILayout.BeginScrollView(m_menuScroll);
                if (shownSection == QuickTab)
                {
                    DrawPresetRow();           // с главной сразу можно включить набор
                    DrawSpectateRow();         // …или посмотреть за бойцом от первого лица
                }
                // A section with no entries draws only its title. secEntries then stays null,
                // which also hides the section reset button below.
                if (m_bySection.TryGetValue(shownSection, out secEntries))
                    foreach (var e in secEntries) DrawOption(e, false);
                GUILayout.EndScrollView();
            }
            // The message expires by realtimeSinceStartup, so it still disappears while the game
            // is paused with timeScale 0.
            if (m_menuMsg != null && Time.realtimeSinceStartup < m_menuMsgUntil)
                GUILayout.Label(m_menuMsg, m_mTabOn);   // подтверждение: что кнопка сделала
            GUILayout.BeginHorizontal();
            // The section reset is offered only on a real section page, not during a search and
            // not on the quick or presets pages.
            if (m_search.Length == 0 && shownSection != QuickTab && shownSection != PresetTab && secEntries != null && GUILayout.Button(new GUIContent(Loc.T("Сбросить раздел"), Loc.T("Вернуть по умолчанию все настройки только этого раздела.")), GUILayout.Height(26)))
            {
                var es = secEntries;
                // es captures this frame's list for the delegate; every entry in it gets its
                // default inside a single Batch call.
                Batch(delegate { foreach (ConfigEntryBase e in es) e.BoxedValue = e.DefaultValue; });
                MenuMsg(Loc.T("Раздел сброшен."));
            }
            if (GUILayout.Button(new GUIContent(Loc.T("Закрыть"), Loc.T("Закрыть окно. Всё уже сохранено.")), GUILayout.Height(26))) SetMenu(false);
            GUILayout.EndHorizontal();
            // GUI.tooltip holds the hover text of the control under the mouse; when there is none,
            // a fixed help line is shown. The fixed height keeps the layout from jumping.
            GUILayout.Label(string.IsNullOrEmpty(GUI.tooltip) ? Loc.T("Наведи мышь на кнопку - здесь появится, что она делает.") : GUI.tooltip, m_mHint, GUILayout.Height(30));
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // Only the top 22-pixel strip drags the window; the 10000 width simply spans any
            // window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        /// <summary>
        /// Draws one button per preset on the quick page and highlights every preset that
        /// PresetActive finds matching the current settings. A preset with no key-value pairs is
        /// labelled as the default.
        /// </summary>
        private void DrawPresetRow()
        {
            GUILayout.Label(Loc.T("Набор настроек"), m_mName);
            var all = AllEntries();
            GUILayout.BeginHorizontal();
            bool anyActive = false;
            foreach (Preset p in s_presets)
            {
                bool act = PresetActive(p, all);
                // anyActive selects the hint below: the "own settings" line appears when no preset
                // matches.
                anyActive |= act;
                if (GUILayout.Button(new GUIContent(Loc.T(p.name) + (p.kv.Length == 0 ? Loc.T(" (по умолчанию)") : ""), Loc.T(p.hint)), act ? m_mTabOn : m_mTab, GUILayout.Height(26)))
                    ApplyPreset(p);
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(anyActive ? Loc.T("Подсвечен набор, который сейчас включён.") : Loc.T("Сейчас свои настройки (ни один набор не совпадает)."), m_mHint);
            GUILayout.Space(6);
        }

        // раздел «Наборы и профили»: готовые наборы, свои профили, общий сброс
        private void DrawPresetTab()
        {
            GUILayout.Label(Loc.T("Готовые наборы. Каждый сначала возвращает всё к стандарту, потом меняет своё. Клавиши, подсказка, реплики над головами и выбор команд не трогаются."), m_mHint);
            foreach (Preset p in s_presets)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.T(p.name) + (p.kv.Length == 0 ? Loc.T(" (по умолчанию)") : ""), m_mName, GUILayout.Width(170));
                if (GUILayout.Button(new GUIContent(Loc.T("Применить"), Loc.T("Сбросить настройки к стандарту и включить набор «") + Loc.T(p.name) + "»."), GUILayout.Width(100)))
                    ApplyPreset(p);
                GUILayout.EndHorizontal();
                GUILayout.Label(Loc.T(p.hint), m_mHint);
                GUILayout.EndVertical();
            }
            GUILayout.Space(8);
            GUILayout.Label(Loc.T("Свои профили"), m_mTitle);
            GUILayout.Label(Loc.T("Настрой всё как нравится и сохрани в ячейку. Потом можно быстро переключаться между своими вариантами."), m_mHint);
            // Profiles are fixed slots 1 to 3, each stored in its own file from ProfilePath. A
            // slot counts as empty while its file is missing.
            for (int n = 1; n <= 3; n++)
            {
                GUILayout.BeginHorizontal(GUI.skin.box);
                bool exists = File.Exists(ProfilePath(n));
                GUILayout.Label(Loc.T("Профиль ") + n + (exists ? "" : Loc.T(" (пусто)")), m_mName, GUILayout.Width(140));
                if (GUILayout.Button(new GUIContent(Loc.T("Сохранить"), Loc.T("Записать все текущие настройки в профиль ") + n + Loc.T(" (старое в нём заменится).")), GUILayout.Width(100)))
                    SaveProfile(n);
                // Load is greyed out for an empty slot. GUI.enabled is set back to true right
                // after, so later controls stay usable.
                GUI.enabled = exists;
                if (GUILayout.Button(new GUIContent(Loc.T("Загрузить"), Loc.T("Включить настройки, сохранённые в профиле ") + n + "."), GUILayout.Width(100)))
                    LoadProfile(n);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8);
            int changedCount = 0;
            // This count runs over all entries on every draw, using the same IsChanged test that
            // adds the • marks to section buttons.
            foreach (ConfigEntryBase e in AllEntries().Values) if (IsChanged(e)) changedCount++;
            GUILayout.Label(Loc.T("Изменено настроек: ") + changedCount + Loc.T(" (в списке разделов отмечены •)"), m_mHint);
            if (GUILayout.Button(new GUIContent(Loc.T("Сбросить ВСЁ к стандарту"), Loc.T("Вернуть все настройки мода как при первой установке (кроме клавиш).")), GUILayout.Height(26)))
            {
                var all = AllEntries();
                Batch(delegate
                {
                    // The full reset skips every KeyCode entry and ShowMenuOnStart, so key
                    // bindings and that startup choice survive.
                    foreach (ConfigEntryBase entry in all.Values)
                        if (!(entry is ConfigEntry<KeyCode>) && entry.Definition.Key != "ShowMenuOnStart")
                            entry.BoxedValue = entry.DefaultValue;
                });
                MenuMsg(Loc.T("Все настройки сброшены."));
            }
        }

        // профили лежат рядом с конфигом; один файл = один полный набор настроек
        private static string ProfilePath(int n)
        {
            // When SettingsDir is set and differs from the BepInEx config folder, profiles get
            // short names such as profile2.txt there. Otherwise they sit in Paths.ConfigPath as
            // tabs.tactical.squads.profile2.txt.
            if (TacticalPlugin.SettingsDir != Paths.ConfigPath && TacticalPlugin.SettingsDir != null)
                return Path.Combine(TacticalPlugin.SettingsDir, "profile" + n + ".txt");
            return Path.Combine(Paths.ConfigPath, "tabs.tactical.squads.profile" + n + ".txt");
        }

        /// <summary>
        /// Writes one line per entry, made of the AllEntries key, '=', and the entry's serialized
        /// value, replacing the whole slot file.
        /// </summary>
        private void SaveProfile(int n)
        {
            var sb = new StringBuilder();
            foreach (var kv in AllEntries()) sb.Append(kv.Key).Append('=').Append(kv.Value.GetSerializedValue()).Append('\n');
            try
            {
                // A write failure does not escape the window; its message is shown through MenuMsg
                // instead.
                File.WriteAllText(ProfilePath(n), sb.ToString());
                MenuMsg(Loc.T("Профиль ") + n + Loc.T(" сохранён."));
            }
            catch (Exception e) { MenuMsg(Loc.T("Не удалось сохранить: ") + e.Message); }
        }

        private void LoadProfile(int n)
        {
            string path = ProfilePath(n);
            if (!File.Exists(path)) { MenuMsg(Loc.T("Профиль ") + n + Loc.T(" пуст - сначала сохрани его.")); return; }
            var all = AllEntries();
            string[] lines;
            // The file is read in full before any entry changes, so a read error leaves all
            // settings as they were.
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) { MenuMsg(Loc.T("Не удалось загрузить: ") + e.Message); return; }
            Batch(delegate
            {
                foreach (string line in lines)
                {
                    // Each line is split at the first '=', so values may themselves contain '='.
                    // Requiring eq > 0 also rejects lines with an empty key.
                    int eq = line.IndexOf('=');
                    ConfigEntryBase entry;
                    // Lines whose key is not among the current entries are skipped. A value that
                    // fails to parse is ignored, so the rest of the file still loads.
                    if (eq > 0 && all.TryGetValue(line.Substring(0, eq), out entry))
                        try { entry.SetSerializedValue(line.Substring(eq + 1)); } catch { }
                }
            });
            MenuMsg(Loc.T("Профиль ") + n + Loc.T(" загружен."));
        }

        // отличается ли настройка от умолчания; дробные сравниваем с допуском
        private static bool IsChanged(ConfigEntryBase e)
        {
            // Floats use a 0.0001 tolerance so rounding noise does not mark them as changed: a
            // stored 0.50004 against a default of 0.5 counts as default.
            var f = e as ConfigEntry<float>;
            if (f != null) return Mathf.Abs(f.Value - (float)f.DefaultValue) > 0.0001f;
            // Other types compare boxed values with object.Equals, so a boxed int 3 equals a
            // default of 3.
            return !object.Equals(e.BoxedValue, e.DefaultValue);
        }

        // читаемое имя настройки + пояснение к ней
        private string OptName(ConfigEntryBase e, out string hint)
        {
            // The translation tables are keyed by "Section/Key".
            string key = e.Definition.Section + "/" + e.Definition.Key;
            string name = e.Definition.Key;
            hint = e.Description != null ? e.Description.Description : "";
            string[] ru;
            if (s_optRu.TryGetValue(key, out ru))
            {
                name = ru[0];
                if (ru[1].Length > 0) hint = ru[1];
            }
            string rusHint;
            // The hint is taken from s_hintRu first, then from a non-empty ru[1]. With neither, it
            // is emptied, so the entry's own Description text is never returned.
            if (s_hintRu.TryGetValue(key, out rusHint)) hint = rusHint;
            else if (ru == null || ru[1].Length == 0) hint = "";
            return name;
        }

        /// <summary>
        /// Draws one boxed row for an entry and picks the control by the entry's type. Changed
        /// entries are highlighted and get a reset button. Edits are written straight to the
        /// entry's Value.
        /// </summary>
        private void DrawOption(ConfigEntryBase e, bool showSection)
        {
            string hint;
            string name = OptName(e, out hint);
            string rus;
            if (showSection && s_secRu.TryGetValue(e.Definition.Section, out rus)) name = rus + " › " + name;
            bool changed = IsChanged(e);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            var ob = e as ConfigEntry<bool>;
            if (ob != null)
            {
                bool b = GUILayout.Toggle(ob.Value, " " + name, changed ? m_mChanged : GUI.skin.toggle);
                // The value is written only on an actual flip, so redrawing does not reassign the
                // entry every frame.
                if (b != ob.Value) ob.Value = b;
            }
            else if (e is ConfigEntry<float> of)
            {
                GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240));
                float lo, hi;
                FloatRange(of, out lo, out hi);
                // The clamp affects only the slider's position; the entry itself changes only when
                // the slider is moved.
                float cur = Mathf.Clamp(of.Value, lo, hi);
                float moved = GUILayout.HorizontalSlider(cur, lo, hi, GUILayout.MinWidth(110));
                if (Mathf.Abs(moved - cur) > 0.0001f)
                {
                    // The slider step depends on the span. A span of 2 or less rounds to
                    // hundredths (0.4567 becomes 0.46); wider spans round to tenths (12.34 becomes
                    // 12.3). The text draft is then dropped so the box shows the new value.
                    moved = hi - lo <= 2f ? Mathf.Round(moved * 100f) / 100f : Mathf.Round(moved * 10f) / 10f;
                    of.Value = moved;
                    m_edit.Remove(e);
                }
                string text;
                // While the user is typing, the box shows the m_edit draft instead of the
                // reformatted value, so partial input such as "1." is not replaced mid-typing.
                if (!m_edit.TryGetValue(e, out text))
                    text = of.Value.ToString(hi - lo <= 2f ? "0.00" : "0.0", CultureInfo.InvariantCulture);
                string typed = GUILayout.TextField(text, GUILayout.Width(52));
                if (typed != text)
                {
                    m_edit[e] = typed;
                    float parsed;
                    // A comma is accepted as the decimal separator. Text that does not parse stays
                    // as a draft and leaves the value unchanged.
                    if (float.TryParse(typed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    {
                        var range = of.Description != null ? of.Description.AcceptableValues as AcceptableValueRange<float> : null;
                        // Parsed input is clamped to the entry's AcceptableValueRange when it has
                        // one; otherwise it is only floored at 0, so -3 becomes 0.
                        parsed = range != null ? Mathf.Clamp(parsed, range.MinValue, range.MaxValue) : Mathf.Max(0f, parsed);
                        of.Value = parsed;
                    }
                }
            }
            else if (e is ConfigEntry<int> oi)
            {
                GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240));
                // Without a range the slider runs from 0 to max(10, default × 3). A default of 2
                // gives 0..10, and a default of 5 gives 0..15.
                int hi = Mathf.Max(10, (int)oi.DefaultValue * 3);
                var range = oi.Description != null ? oi.Description.AcceptableValues as AcceptableValueRange<int> : null;
                if (range != null) hi = range.MaxValue;
                int lo = range != null ? range.MinValue : 0;
                // The minus button does nothing once the value has reached lo.
                if (GUILayout.Button(new GUIContent("-", Loc.T("Уменьшить на 1.")), GUILayout.Width(22)) && oi.Value > lo)
                    oi.Value = oi.Value - 1;
                int slid = Mathf.RoundToInt(GUILayout.HorizontalSlider(Mathf.Clamp(oi.Value, lo, hi), lo, hi, GUILayout.MinWidth(90)));
                // Comparing against the clamped value means an out-of-range stored number is
                // rewritten only when the slider really moves.
                if (slid != Mathf.Clamp(oi.Value, lo, hi)) oi.Value = slid;
                if (GUILayout.Button(new GUIContent("+", Loc.T("Увеличить на 1.")), GUILayout.Width(22)))
                    oi.Value = oi.Value + 1;
                GUILayout.Label(oi.Value.ToString(), GUILayout.Width(32));
            }
            else if (e is ConfigEntry<ModLanguage> ol)
            {
                GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(140));
                // Three toggles drawn as buttons act as a radio group. A click changes the value
                // only when it differs, and Loc.Refresh(false) then runs.
                if (GUILayout.Toggle(ol.Value == ModLanguage.Auto, Loc.T("Авто (как в игре)"), GUI.skin.button) && ol.Value != ModLanguage.Auto)
                {
                    ol.Value = ModLanguage.Auto;
                    Loc.Refresh(false);
                }
                if (GUILayout.Toggle(ol.Value == ModLanguage.Russian, "Русский", GUI.skin.button) && ol.Value != ModLanguage.Russian)
                {
                    ol.Value = ModLanguage.Russian;
                    Loc.Refresh(false);
                }
                if (GUILayout.Toggle(ol.Value == ModLanguage.English, "English", GUI.skin.button) && ol.Value != ModLanguage.English)
                {
                    ol.Value = ModLanguage.English;
                    Loc.Refresh(false);
                }
            }
            else if (e is ConfigEntry<KeyCode> ok)
            {
                GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240));
                if (GUILayout.Button(new GUIContent(m_waitKey == ok ? Loc.T("Нажми клавишу...") : ok.Value.ToString(), Loc.T("Нажми, потом нажми новую клавишу. Esc - отмена."))))
                    m_waitKey = m_waitKey == ok ? null : ok;
            }
            else if (e is ConfigEntry<string> os)
            {
                GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240));
                string s = GUILayout.TextField(os.Value ?? "", GUILayout.MinWidth(200));
                if (s != os.Value) os.Value = s;
            }
            else GUILayout.Label(name + ": " + e.BoxedValue, m_mName);
            GUILayout.FlexibleSpace();
            if (changed)
            {
                if (GUILayout.Button(new GUIContent("↺", Loc.T("Вернуть значение по умолчанию: ") + DefText(e) + "."), GUILayout.Width(26)))
                {
                    // Resetting also drops any pending float draft, so the text box shows the
                    // default.
                    e.BoxedValue = e.DefaultValue;
                    m_edit.Remove(e);
                }
            }
            else GUILayout.Space(30);   // место под ↺ есть всегда - строки не прыгают
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(hint)) GUILayout.Label(hint, m_mHint);
            if (e is ConfigEntry<ModLanguage>) GUILayout.Label(Loc.T("сейчас в игре: ") + Loc.GameLanguageName, m_mHint);
            // Key entries never get the "default" line.
            if (changed && !(e is ConfigEntry<KeyCode>)) GUILayout.Label(Loc.T("по умолчанию: ") + DefText(e), m_mHint);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Formats a default for the hints. Bools become on/off words, floats show up to two
        /// decimals (3 becomes "3", 0.25 stays "0.25"), and anything else uses ToString.
        /// </summary>
        private static string DefText(ConfigEntryBase e)
        {
            if (e.DefaultValue is bool) return (bool)e.DefaultValue ? Loc.T("вкл") : Loc.T("выкл");
            if (e.DefaultValue is float) return ((float)e.DefaultValue).ToString("0.##", CultureInfo.InvariantCulture);
            return e.DefaultValue.ToString();
        }

        // пределы ползунка: берём из допустимого диапазона настройки, чтобы ползунок не убегал за границу.
        // Диапазона нет - 0..(умолчание * 3) с округлением вверх, или 0..1, если штатно число не больше 1
        private static void FloatRange(ConfigEntry<float> f, out float lo, out float hi)
        {
            var r = f.Description != null ? f.Description.AcceptableValues as AcceptableValueRange<float> : null;
            if (r != null) { lo = r.MinValue; hi = r.MaxValue; return; }
            // Example: a default of 0.3 gives 0..1, and a default of 2.5 gives 0..ceil(7.5), that
            // is 0..8.
            float def = (float)f.DefaultValue;
            lo = 0f;
            hi = def <= 1f ? 1f : Mathf.Ceil(def * 3f);
        }

        // ход осад: обновляем идущие, убираем завершённые, изредка пробуем начать новую
        private void SiegeTick(float now)
        {
            // The budget is reset to 4 at the start of every tick, before either team's sieges are
            // updated.
            m_siegeBudget = 4;
            for (int team = 0; team < 2; team++)
            {
                List<SiegeState> list = m_sieges[team];
                // Every siege in the list is updated first; finished ones (phase 0) are removed
                // only after all updates have run.
                for (int i = list.Count - 1; i >= 0; i--) SiegeUpdate(list[i], now);
                list.RemoveAll(s => s.phase == 0);
                // A new siege requires C.Siege.Value to be true, TeamSmart for the team, the
                // team's check time to be reached, and fewer than two sieges running.
                if (C.Siege.Value && TeamSmart(team) && now >= m_nextSiegeCheck[team] && list.Count < 2)
                {
                    // The next check is set 3 seconds ahead before the attempt, so a failed
                    // attempt is not retried every tick.
                    m_nextSiegeCheck[team] = now + 3f;
                    TryStartSiege(team, now);
                }
            }
        }

        // боец свободен для осады: жив, не занят другим делом и не под управлением игрока
        private bool SiegeFree(Agent b, float now)
        {
            // A fighter is excluded when inactive, downed, already in a siege, still within
            // siegeCd, or holding a non-zero pOrder.
            if (!b.active || b.downed || b.siege != null || now < b.siegeCd || b.pOrder != 0) return false;
            if (b.api != null && b.api.IsPossessed) return false;
            // Patrol members are held back only while C.Patrols.Value is true.
            if (b.patrol != null && C.Patrols.Value) return false;
            // A rescue target, evacuation, bait role, running corner ambush (cornerAmbushSince of
            // 0 or more) or a set rearActive flag also rules the fighter out.
            return b.rescueTarget == null && !b.evac && b.baitOf == null && b.cornerAmbushSince < 0f && !b.rearActive;
        }
    }
}
