// Stand-in for the game's world systems: translations read from CSV text assets (Localization), terrain
// pieces switched when entering caves (RenderGroupSubscriber), and smoke puffs (SmokeSpawner, Smoke).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class LocalizationSettings : ScriptableObject
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}

public partial class Localization
{
    static Localization m_instance;
    public static LocalizationSettings m_localizationSettings;
    Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    /// <summary>Loads the current language's column from every translation file.</summary>
    public void SetupLanguage(string language)
    {
        m_translations = new Dictionary<string, string>();
        foreach (TextAsset asset in m_localizationSettings?.Localizations ?? new List<TextAsset>())
        {
            var reader = new StringReader(asset.text);
            string[] header = reader.ReadLine()?.Split(',');
            int col = header == null ? -1 : Array.IndexOf(header, language);
            if (col < 0) continue;
            foreach (List<string> row in DoQuoteLineSplit(reader))
                if (row.Count > col && row[0].Length > 0 && row[col].Length > 0) m_translations[row[0]] = row[col];
        }
    }

    /// <summary>Replaces each $id by its text in the current language; an unknown id shows as [id].</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([\w.]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : "[" + m.Groups[1].Value + "]");

    /// <summary>Splits the rest of a CSV text into rows of cells; quoted cells may hold commas, quotes and line ends.</summary>
    public List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        int c;
        while ((c = reader.Read()) != -1)
        {
            char ch = (char)c;
            if (quoted)
            {
                if (ch == '"' && reader.Peek() == '"') { cell.Append('"'); reader.Read(); }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new List<string>(); }
            else cell.Append(ch);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// The text of an id in the named language, read from the translation files on every call. The
    /// language must be a column name of the files.
    /// </summary>
    public string TranslateSingleId(string locaId, string language)
    {
        foreach (TextAsset asset in m_localizationSettings.Localizations)
        {
            var reader = new StringReader(asset.text);
            List<string> header = reader.ReadLine().Split(',').ToList();
            int col = header.IndexOf(language);
            foreach (List<string> row in DoQuoteLineSplit(reader))
                if (row[0] == locaId.TrimStart('$')) return row[col];
        }
        return locaId;
    }
}

public partial class RenderGroupSubscriber : MonoBehaviour
{
    static readonly List<RenderGroupSubscriber> s_subscribers = new List<RenderGroupSubscriber>();
    MeshRenderer m_renderer;

    void Awake()
    {
        m_renderer = GetComponent<MeshRenderer>();
        s_subscribers.Add(this);
    }
    void OnDestroy() => s_subscribers.Remove(this);

    /// <summary>Shows or hides every subscriber's renderer, one after the other.</summary>
    public static void SwitchAll(bool visible)
    {
        foreach (RenderGroupSubscriber s in s_subscribers.ToArray()) s.OnGroupChanged(visible);
    }

    void OnGroupChanged(bool visible) => m_renderer.enabled = visible;
}

public partial class Smoke : MonoBehaviour
{
    static readonly List<Smoke> s_smoke = new List<Smoke>();
    public float m_ttl = 10f;
    public float m_fadetime = 3f;
    float m_time;
    bool m_fading;

    void Awake() => s_smoke.Add(this);
    void OnDestroy() => s_smoke.Remove(this);

    public static int GetTotalSmoke() => s_smoke.Count;
    public static void FadeOldest()
    {
        if (s_smoke.Count > 0) s_smoke[0].StartFadeOut();
    }
    public bool IsFading() => m_fading;

    void StartFadeOut()
    {
        if (m_fading) return;
        m_fading = true;
        m_time = 0f;
        s_smoke.Remove(this);
    }

    void Update()
    {
        m_time += Time.deltaTime;
        if (!m_fading && m_time > m_ttl) StartFadeOut();
        else if (m_fading && m_time > m_fadetime) Destroy(gameObject);
    }
}

public partial class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    float m_time;

    void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        Spawn();
    }

    /// <summary>Lets out a puff; past 100 live puffs the oldest starts to fade.</summary>
    void Spawn()
    {
        if (Smoke.GetTotalSmoke() > 100) Smoke.FadeOldest();
        Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}
