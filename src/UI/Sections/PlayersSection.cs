/*
 * Lists each lobby member with host and self tags and their mod version. NO MOD and mismatched
 * versions are drawn in warning style, and matching versions in OK style. Only the host also gets
 * a warning that counts members without the mod.
 */
using UnityEngine;

namespace SuperBattleGolfChaosMod.UI.Sections
{
    public class PlayersSection : IMenuSection
    {
        public bool IsVisible => LobbySync.CurrentRole != LobbySync.Role.Offline && LobbySync.Members.Count > 0;

        public void Draw()
        {
            MenuStyles.Header("Players in lobby");
            foreach (LobbySync.MemberInfo member in LobbySync.Members)
            {
                // The tags are appended in turn, so a host who is also the local player reads
                // "Name  (host)  (you)".
                string who = member.Name + (member.IsHost ? "  (host)" : "") + (member.IsMe ? "  (you)" : "");
                if (member.ModVersion == null)
                {
                    MenuStyles.ValueRow(who, "NO MOD", MenuStyles.Warn);
                }
                else
                {
                    // Any version other than this mod's own is shown as a warning.
                    bool mismatch = member.ModVersion != LobbySync.ModVersion;
                    MenuStyles.ValueRow(who, "v" + member.ModVersion, mismatch ? MenuStyles.Warn : MenuStyles.Ok);
                }
            }

            int without = LobbySync.CountWithoutMod();
            if (without > 0 && LobbySync.CurrentRole == LobbySync.Role.Host)
            {
                // The text is pluralised by count: 1 gives "1 player doesn't" and 2 gives "2
                // players don't".
                GUILayout.Label($"{without} player{(without == 1 ? " doesn't" : "s don't")} have Chaos Mod. They'll see normal-size holes while the game scores the big ones.", MenuStyles.Warn);
            }
        }
    }
}
