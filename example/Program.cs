// The start: does the mod loader's part (creates the plugin, so Awake binds its settings and
// patches the game) and the game's part (the singletons, a frame of 0.02 s that runs the player's
// FixedUpdate and then the plugin's Update, the HUD and the Compendium), and nothing more.
// Reads scene commands, one a line, from the file named on the command line, or standard input
// without one, echoes each as "> line" and prints what the player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Valheim_StealthOpportunity;

public sealed class Host
{
    /// <summary>
    /// Every wait is cut into frames of this length, so "wait 1.02" runs RoundToInt(1.02 / 0.02) =
    /// 51 frames, and "wait 0" or a negative wait runs none.
    /// </summary>
    private const float FrameSeconds = 0.02f;

    private readonly GameObject m_loader;
    private readonly GameObject m_game;
    private readonly GameObject m_hud;
    /// <summary>
    /// Kept so the compendium command can open the dialog directly.
    /// </summary>
    private readonly TextsDialog m_textsDialog;
    // Using an item and starting an emote, for the next frame.
    private string m_use;
    private string m_emote;

    public Host()
    {
        m_loader = new GameObject("BepInEx_Manager");
        m_loader.AddComponent<StealthPlugin>();

        Localization.instance = new Localization();
        Chat.instance = new Chat();
        // The nopath command later sets Pathfinding.instance to null, which lets a scene run
        // without pathfinding.
        new GameObject("_ZoneCtrl").AddComponent<Pathfinding>();
        m_game = new GameObject("_GameMain");
        m_game.AddComponent<Game>();
        m_hud = new GameObject("Hud");
        m_hud.AddComponent<Hud>();
        m_textsDialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
    }

    public static void Main(string[] args)
    {
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
        Host host = new Host();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            // Blank lines are skipped without an echo, because splitting them gives no words and
            // Execute reads words[0].
            if (line.Trim().Length > 0)
                host.Run(line);
        }
    }

    public void Run(string line)
    {
        System.Console.WriteLine("> " + line);
        try
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the
            // empty words that runs of spaces would give. Only BadCommand is caught, so any other
            // exception ends the program.
            Execute(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }
        catch (BadCommand error)
        {
            System.Console.WriteLine("error: " + error.Message);
        }
    }

    private void Execute(string[] words)
    {
        switch (words[0])
        {
            // "player 0 3 0" puts the body at (0, 3, 0). A later player command makes a new body
            // and replaces Player.m_localPlayer with it.
            case "player":
                GameObject body = new GameObject("Player");
                body.transform.position = Position(words, 1);
                Player.m_localPlayer = body.AddComponent<Player>();
                break;
            case "enemy":
                // The name is words[1] and the position is words 2 to 4, so options start at index
                // 5. For example, "enemy Troll 0 0 -5 view=6" gives Troll at (0, 0, -5) with a
                // view range of 6. Any option other than alerted or flying must start with
                // "view=", or Option throws BadCommand.
                GameObject creature = new GameObject(Word(words, 1));
                creature.transform.position = Position(words, 2);
                Character character = creature.AddComponent<Character>();
                character.m_name = words[1];
                BaseAI ai = creature.AddComponent<BaseAI>();
                for (int i = 5; i < words.Length; i++)
                {
                    if (words[i] == "alerted")
                        ai.m_alerted = true;
                    else if (words[i] == "flying")
                        character.m_flying = true;
                    else
                        ai.m_viewRange = Option(words[i], "view=");
                }
                break;
            case "effect":
                StatusEffect effect = ScriptableObject.CreateInstance<StatusEffect>();
                effect.m_name = Word(words, 1);
                // Words that do not start with "raise=" go to Option with "stamina=", so an
                // unknown word fails as an unknown option. For example, "effect Mead raise=0.5
                // stamina=-0.25" sets both values.
                for (int i = 2; i < words.Length; i++)
                {
                    if (words[i].StartsWith("raise="))
                        effect.m_raiseSneak = Option(words[i], "raise=");
                    else
                        effect.m_sneakStaminaUse = Option(words[i], "stamina=");
                }
                // The effect goes straight into the list that GetStatusEffects returns. A repeated
                // name adds a second effect.
                LocalPlayer().GetSEMan().GetStatusEffects().Add(effect);
                break;
            case "skill":
                // "skill 20 4.5" sets level 20 and accumulator 4.5. When the accumulator is left
                // out, its current value stays.
                Skills.Skill sneak = LocalPlayer().GetSkills().GetSkill(Skills.SkillType.Sneak);
                sneak.m_level = Number(Word(words, 1));
                if (words.Length > 2)
                    sneak.m_accumulator = Number(words[2]);
                break;
            case "stamina":
                LocalPlayer().m_stamina = Number(Word(words, 1));
                break;
            case "world":
                Game.m_skillGainRate = Number(Word(words, 1));
                break;
            case "language":
                Localization.instance.m_language = Word(words, 1);
                break;
            case "word":
                // The key is stored without a leading $, so "$name" and "name" set the same word.
                // The text is the rest of the line, joined with single spaces.
                Localization.instance.m_words[Word(words, 1).TrimStart('$')] = Rest(words, 2);
                break;
            case "text":
                // Each text is appended, topic then body, so a repeated topic gives a second
                // entry.
                LocalPlayer().m_knownTexts.Add(new KeyValuePair<string, string>(Word(words, 1), Rest(words, 2)));
                break;
            case "state":
                // Any word other than "on", including a misspelling, turns the state off.
                SetState(LocalPlayer(), Word(words, 1), Word(words, 2) == "on");
                break;
            case "nopath":
                Pathfinding.instance = null;
                break;
            case "typing":
                SetTyping(Word(words, 1));
                break;
            case "key":
                KeyCode key;
                // The name must match a KeyCode member, such as F8.
                if (!Enum.TryParse(Word(words, 1), out key))
                    throw new BadCommand("unknown key " + words[1]);
                // The key counts as pressed only in the next frame, because Frame clears
                // s_keysDown at its end.
                Input.s_keysDown.Add(key);
                break;
            case "button":
                ZInput.s_buttonsDown.Add(Word(words, 1));
                break;
            case "move":
                // The two numbers are the x and z of the move. They last for one frame, like keys.
                ZInput.s_move = new Vector3(Number(Word(words, 1)), 0f, Number(Word(words, 2)));
                break;
            case "use":
                m_use = Word(words, 1);
                break;
            case "emote":
                m_emote = Word(words, 1);
                break;
            case "wait":
                int frames = Mathf.RoundToInt(Number(Word(words, 1)) / FrameSeconds);
                for (int i = 0; i < frames; i++)
                    Frame();
                break;
            case "hud":
                // The HUD is updated only by this command, never by Frame, so its output appears
                // only where a scene asks for it.
                m_hud.SendMessage("Update");
                break;
            case "compendium":
                m_textsDialog.Open();
                break;
            case "where":
                Player player = LocalPlayer();
                // Stamina is printed with one decimal in the invariant culture, for example
                // 8.3/100.
                System.Console.WriteLine("position " + player.transform.position + ", stamina "
                    + player.GetStamina().ToString("0.0", CultureInfo.InvariantCulture) + "/"
                    + player.GetMaxStamina().ToString(CultureInfo.InvariantCulture)
                    + (player.IsCrouching() ? ", crouching" : ", standing"));
                break;
            case "quit":
                // OnDestroy is sent to the game object while the object stays in place, which
                // stands for the world closing.
                m_game.SendMessage("OnDestroy");
                break;
            default:
                throw new BadCommand("unknown command " + words[0]);
        }
    }

    // The player's FixedUpdate, then the plugin's Update; the frame's input is then cleared.
    private void Frame()
    {
        // deltaTime is set on every frame, before any component runs.
        Time.deltaTime = FrameSeconds;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            // Item use and emote happen before the player's FixedUpdate and before the plugin's
            // Update of the same frame. They are skipped when there is no player and are cleared
            // anyway.
            if (m_use != null)
                player.UseItem(m_use);
            if (m_emote != null)
                player.StartEmote(m_emote);
            player.gameObject.SendMessage("FixedUpdate");
        }
        // The plugin's Update runs even when there is no local player.
        m_loader.SendMessage("Update");
        m_use = null;
        m_emote = null;
        // Clearing here is why input given once lasts only for the first frame of the following
        // wait.
        Input.s_keysDown.Clear();
        ZInput.s_buttonsDown.Clear();
        ZInput.s_move = Vector3.zero;
    }

    private static void SetState(Player player, string state, bool on)
    {
        // Each state is one flag on the player. "flying" here sets the player's own flag, not an
        // enemy's.
        switch (state)
        {
            case "swimming":    player.m_swimming = on; break;
            case "dead":        player.m_dead = on; break;
            case "teleporting": player.m_teleporting = on; break;
            case "placing":     player.m_placing = on; break;
            case "attached":    player.m_attached = on; break;
            case "bed":         player.m_inBed = on; break;
            case "riding":      player.m_riding = on; break;
            case "flying":      player.m_flying = on; break;
            default: throw new BadCommand("unknown state " + state);
        }
    }

    // One place at a time, or none.
    private static void SetTyping(string where)
    {
        // Each place flag is set to whether it is the chosen place, so choosing one clears the
        // others, and "none" clears them all.
        if (where != "none" && where != "chat" && where != "console" && where != "textinput" && where != "map" && where != "menu")
            throw new BadCommand("unknown place " + where);
        Chat.instance.m_hasFocus = where == "chat";
        Console.s_visible = where == "console";
        TextInput.s_visible = where == "textinput";
        Minimap.s_inTextInput = where == "map";
        Menu.s_visible = where == "menu";
    }

    private static Player LocalPlayer()
    {
        // Commands that need a player print "error: no player yet" before a player command, rather
        // than failing on null.
        if (Player.m_localPlayer == null)
            throw new BadCommand("no player yet");
        return Player.m_localPlayer;
    }

    private static Vector3 Position(string[] words, int first)
    {
        // Reads three words in a row as x, y and z, each through Number.
        return new Vector3(Number(Word(words, first)), Number(Word(words, first + 1)), Number(Word(words, first + 2)));
    }

    private static float Option(string word, string prefix)
    {
        // The prefix is checked before the number, so "view=abc" reports a bad number while
        // "range=6" reports an unknown option.
        if (!word.StartsWith(prefix))
            throw new BadCommand("unknown option " + word);
        return Number(word.Substring(prefix.Length));
    }

    private static float Number(string word)
    {
        float value;
        // The invariant culture always reads "4.5" with a dot, whatever the system locale, and
        // NumberStyles.Float also takes forms such as "1e1".
        if (!float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            throw new BadCommand("bad number " + word);
        return value;
    }

    private static string Word(string[] words, int index)
    {
        // The message names the command, for example "stamina: missing argument".
        if (index >= words.Length)
            throw new BadCommand(words[0] + ": missing argument");
        return words[index];
    }

    private static string Rest(string[] words, int first)
    {
        // Called only to throw when no word is left. Its result is not used.
        Word(words, first);
        return string.Join(" ", words, first, words.Length - first);
    }

    /// <summary>
    /// Run catches only this type, so every input error becomes one "error:" line and the next
    /// command still runs.
    /// </summary>
    private sealed class BadCommand : Exception
    {
        public BadCommand(string message) : base(message)
        {
        }
    }
}
