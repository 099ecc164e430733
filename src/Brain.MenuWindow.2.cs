/*
 * Draws the in-game settings window with Unity immediate-mode GUI. The window has a search row, a
 * tab column and an option column, and the menu calls `MenuWindow` again on every GUI event.
 * `MenuWindow` chooses what the right column shows: search hits, the presets tab or one section.
 * `DrawOption` renders each entry according to its value type. `IsChanged` drives the change
 * markers, and the profile helpers write every entry as key=value text to one of three slot files
 * and read it back. State such as `m_search`, `m_menuTab`, `m_menuScroll`, `m_edit` and
 * `m_waitKey` lives on the instance so it persists between GUI calls. The file ends with the
 * per-team siege tick and the test for whether an agent may join a siege.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Pathfinding;
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        // ---- function menu ---------------------------------------------------------------

        // ---- settings profiles -------------------------------------------------------------

        /// <summary>Where profiles are stored: the settings directory when one is set,
        /// otherwise the BepInEx config directory.</summary>
        private static string ProfilePath(int n)
        {
            // Both checks must pass to use the settings directory: it must be non-null and differ
            // from `Paths.ConfigPath`. Otherwise slot 2, for example, becomes
            // "tabs.tactical.squads.profile2.txt" in the BepInEx config directory.
            return TacticalPlugin.SettingsDir != Paths.ConfigPath && TacticalPlugin.SettingsDir != null
                ? Path.Combine(TacticalPlugin.SettingsDir, "profile" + n + ".txt")
                : Path.Combine(Paths.ConfigPath, "tabs.tactical.squads.profile" + n + ".txt");
        }

        /// <summary>Saves every setting (key=value per line) into profile N (1..3).</summary>
        private void SaveProfile(int n)
        {
            var sb = new StringBuilder();
            // One line per entry: the dictionary key, then '=', then the entry's serialized value,
            // each line ending with '\n'.
            foreach (KeyValuePair<string, ConfigEntryBase> kv in AllEntries())
                sb.Append(kv.Key).Append('=').Append(kv.Value.GetSerializedValue()).Append('\n');
            try
            {
                // Replaces any earlier content of the slot file; an IO failure is reported in the
                // menu message instead of being thrown.
                File.WriteAllText(ProfilePath(n), sb.ToString());
                MenuMsg(Loc.T("Профиль ") + n + Loc.T(" сохранён."));
            }
            catch (Exception e)
            {
                MenuMsg(Loc.T("Не удалось сохранить: ") + e.Message);
            }
        }

        /// <summary>Restores every setting stored in profile N (1..3). Unknown keys are skipped.</summary>
        private void LoadProfile(int n)
        {
            string p = ProfilePath(n);
            // With no file for this slot, no setting is touched and only a message is shown.
            if (!File.Exists(p))
            {
                MenuMsg(Loc.T("Профиль ") + n + Loc.T(" пуст - сначала сохрани его."));
                return;
            }
            // Lines are matched against the current entry keys, so keys that no longer exist are
            // skipped without error.
            Dictionary<string, ConfigEntryBase> byKey = AllEntries();
            string[] lines;
            try
            {
                lines = File.ReadAllLines(p);
            }
            catch (Exception e)
            {
                MenuMsg(Loc.T("Не удалось загрузить: ") + e.Message);
                return;
            }
            // All assignments run inside a single `Batch` call rather than one by one.
            Batch(delegate
            {
                foreach (string line in lines)
                {
                    int eq = line.IndexOf('=');
                    ConfigEntryBase entry;
                    // `eq > 0` skips lines with no '=' and lines whose key would be empty. The
                    // split is at the first '=', so a value may itself contain '='.
                    if (eq > 0 && byKey.TryGetValue(line.Substring(0, eq), out entry))
                        try
                        {
                            // A value that fails to parse is ignored on its own, so the remaining
                            // lines are still applied.
                            entry.SetSerializedValue(line.Substring(eq + 1));
                        }
                        catch
                        {
                        }
                }
            });
            MenuMsg(Loc.T("Профиль ") + n + Loc.T(" загружен."));
        }

        private static bool IsChanged(ConfigEntryBase e)
        {
            ConfigEntry<float> f = e as ConfigEntry<float>;
            // Floats count as changed only when they differ from the default by more than 0.0001,
            // so 0.30001 against 0.3 is unchanged. Every other type is compared with `Equals` on
            // the boxed values.
            return f != null ? Mathf.Abs(f.Value - (float) f.DefaultValue) > 0.0001f : !Equals(e.BoxedValue, e.DefaultValue);
        }

        /// <summary>Russian title of an option and a friendlier tooltip where we have one.</summary>
        private string OptName(ConfigEntryBase e, out string hint)
        {
            // The "Section/Key" id is the lookup key for both the title table and the hint table.
            string id = e.Definition.Section + "/" + e.Definition.Key;
            string name = e.Definition.Key;
            hint = e.Description != null ? e.Description.Description : "";
            string[] ru;
            if (s_optRu.TryGetValue(id, out ru))
            {
                name = ru[0];
                if (ru[1].Length > 0) hint = ru[1];
            }
            // Hint precedence: an entry in `s_hintRu` wins. Next comes a non-empty second element
            // from `s_optRu`. Otherwise the hint is empty.
            string h;
            if (s_hintRu.TryGetValue(id, out h)) hint = h;
            else if (ru == null || ru[1].Length == 0) hint = "";
            return name;
        }

        private void MenuWindow(int id)
        {
            // The section index is built lazily on the first draw.
            if (m_sections == null) BuildMenuIndex();
            // Presets is an extra tab.
            if (!m_sections.Contains(PresetTab)) m_sections.Insert(1, PresetTab);
            // The key being rebound grabs the next real key press.
            if (m_waitKey != null && Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.None)
            {
                // Escape cancels the rebind by keeping the old key. `Use()` consumes the event so
                // that press does not also reach other controls.
                m_waitKey.Value = Event.current.keyCode == KeyCode.Escape ? m_waitKey.Value : Event.current.keyCode;
                m_waitKey = null;
                Event.current.Use();
            }
            // Search row above both columns.
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("Поиск:"), m_mName, GUILayout.Width(52f));
            string typedSearch = GUILayout.TextField(m_search ?? "", GUILayout.MinWidth(200f));
            // A changed query scrolls the results back to the top.
            if (typedSearch != m_search) { m_search = typedSearch; m_menuScroll = Vector2.zero; }
            // Clearing also drops keyboard focus from the text field.
            if (m_search.Length > 0 && GUILayout.Button(new GUIContent("✕", Loc.T("Очистить поиск.")), GUILayout.Width(26f))) { m_search = ""; GUI.FocusControl(null); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // LEFT column: tabs (only real categories - main screen + sections).
            GUILayout.BeginVertical(GUILayout.Width(180f));
            for (int i = 0; i < m_sections.Count; i++)
            {
                string s = m_sections[i];
                string lbl = s == QuickTab || s == PresetTab ? Loc.T(s) : (s_secRu.TryGetValue(s, out var ru) ? ru : s);
                List<ConfigEntryBase> sec;
                if (m_bySection.TryGetValue(s, out sec))
                {
                    // A small dot next to a tab says "this category has something changed".
                    int diff = 0;
                    // The count is recomputed on every GUI call from `IsChanged`; the quick tab
                    // never shows it.
                    foreach (ConfigEntryBase e in sec) if (IsChanged(e)) diff++;
                    if (diff > 0 && s != QuickTab) lbl += "  •" + diff;
                }
                // A tab is highlighted only while no search is active, because search results
                // replace the tab contents.
                bool on = i == m_menuTab && m_search.Length == 0;
                // Switching tabs clears the search and any half-typed numbers in `m_edit`.
                if (GUILayout.Button(lbl, on ? m_mTabOn : m_mTab, GUILayout.Height(24f))) { m_menuTab = i; m_menuScroll = Vector2.zero; m_search = ""; m_edit.Clear(); }
            }
            GUILayout.FlexibleSpace();
            bool paused = GUILayout.Toggle(m_paused, new GUIContent(Loc.T(" Пауза игры"), Loc.T("Остановить бой, пока открыто это окно.")), GUILayout.Height(20f));
            // Pausing sets `Time.timeScale` to 0, and unpausing restores `m_savedTimeScale`.
            if (paused != m_paused) { m_paused = paused; Time.timeScale = paused ? 0f : m_savedTimeScale; }
            GUILayout.EndVertical();
            // RIGHT column: options of the chosen tab.
            GUILayout.BeginVertical();
            // The clamp keeps a stale tab index inside the current list.
            string section = m_sections[Mathf.Clamp(m_menuTab, 0, m_sections.Count - 1)];
            List<ConfigEntryBase> shown = null;
            if (m_search.Length > 0)
            {
                GUILayout.Label(Loc.T("Найдено по «") + m_search + "»", m_mTitle);
                shown = new List<ConfigEntryBase>();
                // Matching is case-insensitive and checks the translated title, the hint and the
                // raw key.
                string q = m_search.ToLowerInvariant();
                foreach (ConfigEntryBase e in AllEntries().Values)
                {
                    string key = e.Definition.Section + "/" + e.Definition.Key;
                    // the windows are edited from their own menus only
                    if (key == "10_Wounded/ReviveHealth" || key == "0_General/ToggleKey" || key == "0_General/DebugKey"
                        || key == "5_Comms/BubbleKey" || key == "12_Player/HelpKey") continue;
                    string h;
                    string name = OptName(e, out h);
                    if (name.ToLowerInvariant().Contains(q) || h.ToLowerInvariant().Contains(q) || e.Definition.Key.ToLowerInvariant().Contains(q)) shown.Add(e);
                }
                m_menuScroll = GUILayout.BeginScrollView(m_menuScroll);
                // Results are drawn with their section name prefixed, because they come from all
                // sections.
                if (shown.Count == 0) GUILayout.Label(Loc.T("Ничего не найдено."), m_mHint);
                foreach (ConfigEntryBase e in shown) DrawOption(e, true);
                GUILayout.EndScrollView();
            }
            else if (section == PresetTab)
            {
                GUILayout.Label(Loc.T("Наборы и профили"), m_mTitle);
                m_menuScroll = GUILayout.BeginScrollView(m_menuScroll);
                DrawPresetTab();
                GUILayout.EndScrollView();
            }
            else
            {
                string secTitle;
                GUILayout.Label(section == QuickTab ? Loc.T("Главные переключатели") : (s_secRu.TryGetValue(section, out secTitle) ? secTitle : section), m_mTitle);
                m_menuScroll = GUILayout.BeginScrollView(m_menuScroll);
                // The quick tab gets the preset and spectate rows before any of its own options.
                if (section == QuickTab) { DrawPresetRow(); DrawSpectateRow(); }
                if (m_bySection.TryGetValue(section, out shown))
                    foreach (ConfigEntryBase e in shown) DrawOption(e, false);
                GUILayout.EndScrollView();
            }
            // The message uses real time, so it still expires while the game is paused with
            // timeScale 0.
            if (m_menuMsg != null && Time.realtimeSinceStartup < m_menuMsgUntil)
                GUILayout.Label(m_menuMsg, m_mTabOn);
            GUILayout.BeginHorizontal();
            // `shown` is non-null here only when the current section has an entry list in
            // `m_bySection`, and the button is offered only for ordinary sections without a
            // search.
            if (m_search.Length == 0 && section != QuickTab && section != PresetTab && shown != null && GUILayout.Button(new GUIContent(Loc.T("Сбросить раздел"), Loc.T("Вернуть по умолчанию все настройки только этого раздела.")), GUILayout.Height(26f)))
            {
                List<ConfigEntryBase> sec = shown;
                // The list is captured in a local so the delegate resets exactly the entries that
                // were displayed.
                Batch(delegate { foreach (ConfigEntryBase e in sec) e.BoxedValue = e.DefaultValue; });
                MenuMsg(Loc.T("Раздел сброшен."));
            }
            if (GUILayout.Button(new GUIContent(Loc.T("Закрыть"), Loc.T("Закрыть окно. Всё уже сохранено.")), GUILayout.Height(26f)))
                SetMenu(false);
            GUILayout.EndHorizontal();
            // `GUI.tooltip` holds the tooltip of the control under the mouse in this window, or a
            // fallback line when none is hovered.
            GUILayout.Label(string.IsNullOrEmpty(GUI.tooltip) ? Loc.T("Наведи мышь на кнопку - здесь появится, что она делает.") : GUI.tooltip, m_mHint, GUILayout.Height(30f));
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // Only the top 22-pixel strip drags the window; the wide rectangle covers any window
            // width.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        private void DrawPresetTab()
        {
            GUILayout.Label(Loc.T("Готовые наборы. Каждый сначала возвращает всё к стандарту, потом меняет своё. Клавиши, подсказка, реплики над головами и выбор команд не трогаются."), m_mHint);
            foreach (Preset p in s_presets)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                // A preset with no key/value pairs is labelled as the default set.
                GUILayout.Label(Loc.T(p.name) + (p.kv.Length == 0 ? Loc.T(" (по умолчанию)") : ""), m_mName, GUILayout.Width(170f));
                if (GUILayout.Button(new GUIContent(Loc.T("Применить"), Loc.T("Сбросить настройки к стандарту и включить набор «") + Loc.T(p.name) + "»."), GUILayout.Width(100f))) ApplyPreset(p);
                GUILayout.EndHorizontal();
                GUILayout.Label(Loc.T(p.hint), m_mHint);
                GUILayout.EndVertical();
            }

            GUILayout.Space(8f);
            GUILayout.Label(Loc.T("Свои профили"), m_mTitle);
            GUILayout.Label(Loc.T("Настрой всё как нравится и сохрани в ячейку. Потом можно быстро переключаться между своими вариантами."), m_mHint);
            for (int i = 1; i <= 3; i++)
            {
                GUILayout.BeginHorizontal(GUI.skin.box);
                // File existence is checked on every GUI call, so a slot shows as filled as soon
                // as it is saved.
                bool has = File.Exists(ProfilePath(i));
                GUILayout.Label(Loc.T("Профиль ") + i + (has ? "" : Loc.T(" (пусто)")), m_mName, GUILayout.Width(140f));
                if (GUILayout.Button(new GUIContent(Loc.T("Сохранить"), Loc.T("Записать все текущие настройки в профиль ") + i + Loc.T(" (старое в нём заменится).")), GUILayout.Width(100f))) SaveProfile(i);
                // Load is disabled for empty slots, and `GUI.enabled` is restored so later
                // controls stay active.
                GUI.enabled = has;
                if (GUILayout.Button(new GUIContent(Loc.T("Загрузить"), Loc.T("Включить настройки, сохранённые в профиле ") + i + "."), GUILayout.Width(100f))) LoadProfile(i);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            int changed = 0;
            // The total is counted with the same `IsChanged` test as the tab markers.
            foreach (ConfigEntryBase e in AllEntries().Values) if (IsChanged(e)) changed++;
            GUILayout.Label(Loc.T("Изменено настроек: ") + changed + Loc.T(" (в списке разделов отмечены •)"), m_mHint);
            if (GUILayout.Button(new GUIContent(Loc.T("Сбросить ВСЁ к стандарту"), Loc.T("Вернуть все настройки мода как при первой установке (кроме клавиш).")), GUILayout.Height(26f)))
            {
                Dictionary<string, ConfigEntryBase> all = AllEntries();
                Batch(delegate
                {
                    foreach (ConfigEntryBase e in all.Values)
                        if (!(e is ConfigEntry<KeyCode>) && e.Definition.Key != "ShowMenuOnStart") e.BoxedValue = e.DefaultValue;
                });
                MenuMsg(Loc.T("Все настройки сброшены."));
            }
        }

        private void DrawOption(ConfigEntryBase e, bool showSection)
        {
            string h;
            string name = OptName(e, out h);
            string sec;
            if (showSection && s_secRu.TryGetValue(e.Definition.Section, out sec)) name = sec + " › " + name;
            bool changed = IsChanged(e);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            // The type checks decide the control: bool becomes a toggle, float a slider plus text
            // field, int a slider with step buttons, ModLanguage three buttons, KeyCode a rebind
            // button. Anything else is a read-only label.
            ConfigEntry<bool> b = e as ConfigEntry<bool>;
            if (b != null)
            {
                bool v = GUILayout.Toggle(b.Value, " " + name, changed ? m_mChanged : GUI.skin.toggle);
                if (v != b.Value) b.Value = v;
            }
            else
            {
                ConfigEntry<float> f = e as ConfigEntry<float>;
                if (f != null)
                {
                    GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240f));
                    float lo, hi;
                    FloatRange(f, out lo, out hi);
                    // Only the slider position is clamped; the stored value changes only when the
                    // slider actually moves.
                    float cur = Mathf.Clamp(f.Value, lo, hi);
                    float vv = GUILayout.HorizontalSlider(cur, lo, hi, GUILayout.MinWidth(110f));
                    if (Mathf.Abs(vv - cur) > 0.0001f)
                    {
                        // Ranges of 2 or less round to hundredths, wider ones to tenths. For
                        // example, 0.4567 on a 0–1 slider becomes 0.46, and 12.34 on a 0–30 slider
                        // becomes 12.3.
                        vv = hi - lo <= 2f ? Mathf.Round(vv * 100f) / 100f : Mathf.Round(vv * 10f) / 10f;
                        f.Value = vv;
                        // Pending typed text is dropped so the field shows the slider's new value.
                        m_edit.Remove(e);
                    }
                    // Exact number: changes when typed, otherwise rounded on screen.
                    string shown;
                    // `m_edit` keeps the raw text while the user types, so partial input such as
                    // "1." is not reformatted on the next frame.
                    if (!m_edit.TryGetValue(e, out shown)) shown = f.Value.ToString(hi - lo <= 2f ? "0.00" : "0.0", CultureInfo.InvariantCulture);
                    string typed = GUILayout.TextField(shown, GUILayout.Width(52f));
                    if (typed != shown)
                    {
                        m_edit[e] = typed;
                        float tv;
                        // A comma is accepted as the decimal separator.
                        if (float.TryParse(typed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out tv))
                        {
                            AcceptableValueRange<float> r = f.Description?.AcceptableValues as AcceptableValueRange<float>;
                            // A typed value is clamped to the declared range, or only floored at 0
                            // when no range is declared.
                            f.Value = r != null ? Mathf.Clamp(tv, r.MinValue, r.MaxValue) : Mathf.Max(0f, tv);
                        }
                    }
                }
                else
                {
                    ConfigEntry<int> i = e as ConfigEntry<int>;
                    if (i != null)
                    {
                        GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240f));
                        // Without a declared range, the upper bound is three times the default but
                        // at least 10; a default of 5 gives 0–15. A declared range replaces both
                        // ends.
                        int hi = Mathf.Max(10, (int) i.DefaultValue * 3);
                        AcceptableValueRange<int> r = i.Description?.AcceptableValues as AcceptableValueRange<int>;
                        if (r != null) hi = r.MaxValue;
                        int lo2 = r != null ? r.MinValue : 0;
                        // The minus button stops at the lower bound.
                        if (GUILayout.Button(new GUIContent("-", Loc.T("Уменьшить на 1.")), GUILayout.Width(22f)) && i.Value > lo2) i.Value--;
                        int iv = Mathf.RoundToInt(GUILayout.HorizontalSlider(Mathf.Clamp(i.Value, lo2, hi), lo2, hi, GUILayout.MinWidth(90f)));
                        // The comparison uses the clamped value, so an out-of-range value is
                        // overwritten only when the slider is actually moved.
                        if (iv != Mathf.Clamp(i.Value, lo2, hi)) i.Value = iv;
                        if (GUILayout.Button(new GUIContent("+", Loc.T("Увеличить на 1.")), GUILayout.Width(22f))) i.Value++;
                        GUILayout.Label(i.Value.ToString(), GUILayout.Width(32f));
                    }
                    else
                    {
                        ConfigEntry<ModLanguage> lng = e as ConfigEntry<ModLanguage>;
                        if (lng != null)
                        {
                            GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(140f));
                            // Button-styled toggles act only when switching to a different
                            // language, then refresh the translations.
                            if (GUILayout.Toggle(lng.Value == ModLanguage.Auto, Loc.T("Авто (как в игре)"), GUI.skin.button) && lng.Value != ModLanguage.Auto) { lng.Value = ModLanguage.Auto; Loc.Refresh(false); }
                            if (GUILayout.Toggle(lng.Value == ModLanguage.Russian, "Русский", GUI.skin.button) && lng.Value != ModLanguage.Russian) { lng.Value = ModLanguage.Russian; Loc.Refresh(false); }
                            if (GUILayout.Toggle(lng.Value == ModLanguage.English, "English", GUI.skin.button) && lng.Value != ModLanguage.English) { lng.Value = ModLanguage.English; Loc.Refresh(false); }
                        }
                        else
                        {
                            ConfigEntry<KeyCode> k = e as ConfigEntry<KeyCode>;
                            if (k != null)
                            {
                                GUILayout.Label(name, changed ? m_mNameChanged : m_mName, GUILayout.Width(240f));
                                // A click starts or cancels waiting; the actual key is captured at
                                // the top of `MenuWindow`.
                                if (GUILayout.Button(new GUIContent(m_waitKey == k ? Loc.T("Нажми клавишу...") : k.Value.ToString(), Loc.T("Нажми, потом нажми новую клавишу. Esc - отмена.")))) m_waitKey = m_waitKey == k ? null : k;
                            }
                            else GUILayout.Label(name + ": " + e.BoxedValue, m_mName);
                        }
                    }
                }
            }

            GUILayout.FlexibleSpace();
            // Reset button next to the setting (only when the value differs from the default).
            if (changed)
            {
                if (GUILayout.Button(new GUIContent("↺", Loc.T("Вернуть значение по умолчанию: ") + DefText(e) + "."), GUILayout.Width(26f)))
                {
                    // Resetting also clears any typed text for this entry.
                    e.BoxedValue = e.DefaultValue;
                    m_edit.Remove(e);
                }
            }
            else GUILayout.Space(30f);
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(h)) GUILayout.Label(h, m_mHint);
            if (e is ConfigEntry<ModLanguage>) GUILayout.Label(Loc.T("сейчас в игре: ") + Loc.GameLanguageName, m_mHint);
            // The default is not repeated for key bindings.
            if (changed && !(e is ConfigEntry<KeyCode>)) GUILayout.Label(Loc.T("по умолчанию: ") + DefText(e), m_mHint);
            GUILayout.EndVertical();
        }

        /// <summary>Human readable text of an option default (just yes/no for switches).</summary>
        private static string DefText(ConfigEntryBase e)
        {
            // Switches show on/off text. Floats use "0.##", so 2.50 shows as "2.5" and 3 shows as
            // "3".
            if (e.DefaultValue is bool) return (bool) e.DefaultValue ? Loc.T("вкл") : Loc.T("выкл");
            if (e.DefaultValue is float) return ((float) e.DefaultValue).ToString("0.##", CultureInfo.InvariantCulture);
            return e.DefaultValue.ToString();
        }

        private static void FloatRange(ConfigEntry<float> f, out float lo, out float hi)
        {
            AcceptableValueRange<float> r = f.Description?.AcceptableValues as AcceptableValueRange<float>;
            // A declared range always wins.
            if (r != null) { lo = r.MinValue; hi = r.MaxValue; return; }
            float d = (float) f.DefaultValue;
            lo = 0f;
            // With no declared range, a default of 1 or less gives 0–1, and a larger default d
            // gives 0–ceil(3d). For example, 2.5 gives 0–8.
            hi = d <= 1f ? 1f : Mathf.Ceil(d * 3f);
        }

        private void SiegeTick(float now)
        {
            // The budget is reset to 4 once per tick, before both teams are processed.
            m_siegeBudget = 4;
            for (int team = 0; team < 2; team++)
            {
                List<SiegeState> list = m_sieges[team];
                // Walking backwards lets an update work on the list without disturbing the loop;
                // finished sieges in phase 0 are removed right after.
                for (int i = list.Count - 1; i >= 0; i--) SiegeUpdate(list[i], now);
                list.RemoveAll(s => s.phase == 0);
                // A team may start a new siege only when sieges are enabled and `TeamSmart` is
                // true for it. It must also have fewer than two active sieges, and its next check
                // time must have come.
                if (C.Siege.Value && TeamSmart(team) && now >= m_nextSiegeCheck[team] && list.Count < 2)
                {
                    // The next check is scheduled 3 seconds ahead before the attempt, so a failed
                    // start is not retried every tick.
                    m_nextSiegeCheck[team] = now + 3f;
                    TryStartSiege(team, now);
                }
            }
        }

        private bool SiegeFree(Agent agent, float now)
        {
            // The agent must be active and not downed. It must have no siege and no player order,
            // and its siege cooldown must have expired.
            if (agent.active && !agent.downed && agent.siege == null && now >= agent.siegeCd && agent.pOrder == 0)
            {
                // An agent that is possessed is never taken.
                if (agent.api == null || !agent.api.IsPossessed)
                {
                    // Patrol agents are excluded only while patrols are enabled.
                    if (agent.patrol == null || !C.Patrols.Value)
                    {
                        // The agent must also be free of rescue, evacuation, bait and
                        // corner-ambush duties; the final check excludes an agent with
                        // `rearActive` set.
                        if (agent.rescueTarget == null && !agent.evac && agent.baitOf == null && agent.cornerAmbushSince < 0f)
                            return !agent.rearActive;
                    }
                }
            }
            return false;
        }
    }
}
