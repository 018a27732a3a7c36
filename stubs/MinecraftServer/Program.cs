// Stand-in for Java running a Paper (Minecraft) server, which cannot be had here. Point the
// program's ServerJavaPath at java-standin.sh (or java-standin.cmd on Windows) beside this
// program's build output. It takes java's arguments (-Xms/-Xmx, -jar <paper jar>, --nogui), runs
// in the server folder like Paper does (eula.txt must say eula=true, server.properties gives the
// port, player cap and level name), prints Paper-style log lines with a "Done (...)!" ready line,
// and answers console commands read from stdin: say, tellraw, gamerule, summon, give, effect,
// title, list and stop. Game rules keep what they are set to (saved in
// <level-name>/gamerules.properties); a server whose jar names version 1.21.11 or later accepts
// only the namespaced snake_case rule names, older ones only the camelCase names. Online players
// come from CYBERIA_MC_PLAYERS (comma separated, default "Steve"); tellraw, which a real server
// shows only to players, is echoed as "[tellraw -> player] text".
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CybeRia.Stubs.MinecraftServer;

public static class Program
{
    static readonly (string Legacy, string Modern, bool Default)[] Rules =
    [
        ("keepInventory", "keep_inventory", false),
        ("doMobSpawning", "spawn_mobs", true),
        ("mobGriefing", "mob_griefing", true),
        ("doMobLoot", "mob_drops", true),
        ("doDaylightCycle", "advance_time", true),
        ("doWeatherCycle", "advance_weather", true),
        ("sendCommandFeedback", "send_command_feedback", true),
        ("doImmediateRespawn", "immediate_respawn", false),
    ];

    static readonly Dictionary<string, bool> RuleValues = new(StringComparer.Ordinal);
    static List<string> _players = [];
    static int _maxPlayers = 20;
    static bool _modernRules = true;
    static string _rulesFile = "";

    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        var jarIndex = Array.IndexOf(args, "-jar");
        var jar = jarIndex >= 0 && jarIndex + 1 < args.Length ? args[jarIndex + 1] : null;
        if (jar is null || !File.Exists(jar))
        {
            Console.Error.WriteLine($"Error: Unable to access jarfile {jar}");
            return 1;
        }
        var versionMatch = Regex.Match(Path.GetFileName(jar), @"\d+\.\d+(?:\.\d+)?");
        var version = versionMatch.Success ? versionMatch.Value : "1.21.11";
        _modernRules = Version.Parse(version.Count(c => c == '.') == 1 ? version + ".0" : version) >= new Version(1, 21, 11);

        Log($"Starting minecraft server version {version}");
        // A missing eula.txt only logs and exits in this stub, whereas the Minecraft server also
        // writes an eula.txt with eula=false before stopping.
        if (!File.Exists("eula.txt") || !File.ReadAllLines("eula.txt").Any(line => line.Trim() == "eula=true"))
        {
            Log("You need to agree to the EULA in order to run the server. Go to eula.txt for more info.");
            return 0;
        }
        var properties = File.Exists("server.properties")
            ? File.ReadAllLines("server.properties")
                .Where(line => line.Contains('=') && !line.TrimStart().StartsWith('#'))
                .Select(line => line.Split('=', 2))
                .GroupBy(pair => pair[0].Trim())
                .ToDictionary(group => group.Key, group => group.First()[1].Trim())
            : [];
        var level = properties.GetValueOrDefault("level-name") is { Length: > 0 } name ? name : "world";
        _maxPlayers = int.TryParse(properties.GetValueOrDefault("max-players"), out var max) ? max : 20;
        _players = (Environment.GetEnvironmentVariable("CYBERIA_MC_PLAYERS") ?? "Steve")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        Log("Loading properties");
        // Nothing listens on this port in this stub, unlike Paper, which binds it for players; the
        // line only echoes server-port or 25565.
        Log($"Starting Minecraft server on *:{properties.GetValueOrDefault("server-port", "25565")}");
        Directory.CreateDirectory(level);
        // Game rules persist here as plain snake_case key=value lines, whereas Minecraft keeps
        // them inside the world's level.dat.
        _rulesFile = Path.Combine(level, "gamerules.properties");
        foreach (var rule in Rules) RuleValues[rule.Modern] = rule.Default;
        if (File.Exists(_rulesFile))
            foreach (var pair in File.ReadAllLines(_rulesFile).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2))
                if (RuleValues.ContainsKey(pair[0])) RuleValues[pair[0]] = pair[1] == "true";
        Log($"Preparing level \"{level}\"");
        Log("Preparing spawn area: 0%");
        Log("Preparing spawn area: 100%");
        // The ready line always reports 0.412s and spawn progress always jumps from 0% to 100%,
        // unlike Paper, which reports measured progress and times.
        Log("Done (0.412s)! For help, type \"help\"");

        while (Console.ReadLine() is { } line)
        {
            var command = line.Trim().TrimStart('/');
            if (command.Length == 0) continue;
            if (command == "stop")
            {
                Log("Stopping the server");
                Log("Stopping server");
                Log("Saving worlds");
                return 0;
            }
            Run(command);
        }
        return 0;
    }

    static void Run(string command)
    {
        var parts = command.Split(' ', 2);
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "say" when rest.Length > 0:
                Log($"[Server] {rest}");
                return;
            case "list":
                Log($"There are {_players.Count} of a max of {_maxPlayers} players online: {string.Join(", ", _players)}");
                return;
            case "gamerule" when rest.Length > 0:
                GameRule(command, rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                return;
            case "summon" when rest.Length > 0:
                // Summon always succeeds without creating any entity, and give and effect accept
                // any id, while Minecraft rejects unknown entities, items and effects.
                Log($"Summoned new {DisplayName(rest.Split(' ')[0])}");
                return;
            case "tellraw" when rest.Split(' ', 2) is [var target, var json]:
                if (Targets(target) is not { } readers) return;
                var text = PlainText(json);
                foreach (var player in readers) Log($"[tellraw -> {player}] {text}");
                return;
            case "give" when rest.Split(' ') is [var target, var item, ..] tokens:
                if (Targets(target) is not { } receivers) return;
                var count = tokens.Length > 2 ? tokens[2] : "1";
                Log($"Gave {count} [{DisplayName(item)}] to {Describe(receivers)}");
                return;
            case "effect" when rest.Split(' ') is ["give", var target, var effect, ..]:
                if (Targets(target) is not { } affected) return;
                Log($"Applied effect {DisplayName(effect)} to {Describe(affected)}");
                return;
            case "effect" when rest.Split(' ') is ["clear", var target, ..] tokens:
                if (Targets(target) is not { } cleared) return;
                Log(tokens.Length > 2
                    ? $"Removed effect {DisplayName(tokens[2])} from {Describe(cleared)}"
                    : $"Removed every effect from {Describe(cleared)}");
                return;
            case "title" when rest.Split(' ', 3) is [var target, var action, ..]:
                if (action is not ("title" or "subtitle" or "actionbar" or "clear" or "reset" or "times")) break;
                if (Targets(target) is not { } viewers) return;
                Log(action switch
                {
                    "title" => $"Showing new title for {Describe(viewers)}",
                    "subtitle" => $"Showing new subtitle for {Describe(viewers)}",
                    "actionbar" => $"Showing new actionbar title for {Describe(viewers)}",
                    "clear" => $"Cleared titles for {Describe(viewers)}",
                    "reset" => $"Reset title options for {Describe(viewers)}",
                    _ => $"Changing title times for {Describe(viewers)}",
                });
                return;
        }
        Unknown(command);
    }

    static void GameRule(string command, string[] tokens)
    {
        var name = tokens[0];
        var bare = name.StartsWith("minecraft:", StringComparison.Ordinal) ? name["minecraft:".Length..] : name;
        var rule = Rules.FirstOrDefault(item => _modernRules ? item.Modern == bare : item.Legacy == name);
        if (rule.Modern is null)
        {
            Unknown(command);
            return;
        }
        if (tokens.Length == 1)
        {
            Log($"Gamerule {name} is currently set to: {Text(RuleValues[rule.Modern])}");
            return;
        }
        if (tokens[1] is not ("true" or "false"))
        {
            Log($"Invalid boolean, expected 'true' or 'false' but found '{tokens[1]}'");
            return;
        }
        RuleValues[rule.Modern] = tokens[1] == "true";
        File.WriteAllLines(_rulesFile, RuleValues.Select(pair => $"{pair.Key}={Text(pair.Value)}"));
        Log($"Gamerule {name} is now set to: {tokens[1]}");
    }

    static List<string>? Targets(string target)
    {
        // Selector arguments in brackets are ignored and @e or @n pick only players here, while
        // Minecraft filters by those arguments and lets @e and @n match non-player entities too.
        var selector = target.Split('[')[0];
        List<string> found = selector switch
        {
            "@a" or "@e" => _players.ToList(),
            "@p" or "@r" or "@s" or "@n" => _players.Take(1).ToList(),
            _ => _players.Where(player => player.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList(),
        };
        if (found.Count > 0) return found;
        Log("No player was found");
        return null;
    }

    static string Describe(List<string> players) => players.Count == 1 ? players[0] : $"{players.Count} players";

    static string Text(bool value) => value ? "true" : "false";

    /// <summary>"minecraft:diamond_sword[...]" becomes "Diamond Sword".</summary>
    static string DisplayName(string id)
    {
        var bare = id.Split('[', '{')[0];
        bare = bare.Contains(':') ? bare[(bare.IndexOf(':') + 1)..] : bare;
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(bare.Replace('_', ' '));
    }

    /// <summary>Flattens a JSON text component (string, {"text", "extra"} or array) to its text.</summary>
    static string PlainText(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var builder = new StringBuilder();
            Append(document.RootElement, builder);
            return builder.ToString();
        }
        catch (JsonException)
        {
            return json;
        }

        static void Append(JsonElement element, StringBuilder builder)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    builder.Append(element.GetString());
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray()) Append(item, builder);
                    break;
                case JsonValueKind.Object:
                    if (element.TryGetProperty("text", out var text)) Append(text, builder);
                    if (element.TryGetProperty("extra", out var extra)) Append(extra, builder);
                    break;
            }
        }
    }

    static void Unknown(string command)
    {
        Log("Unknown or incomplete command, see below for error");
        Log($"{command}<--[HERE]");
    }

    static void Log(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss} INFO]: {message}");
}
