using System.Linq;
using SuperBattleGolfChaosMod;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace ChaosMod.Tests
{
    public class TitleTests
    {
        static GameObject Title => GameObject.Find("TellaVoChaosCanvas");
        static GameObject Icon => GameObject.Find("TellaVoDiscordIcon");
        // The icon's centre on a 1920x1080 screen: 236 left of and 100 above the bottom-right corner.
        static readonly Vector2 OnIcon = new Vector2(1920f - 236f, 100f);

        [Fact]
        public void TitleAndDiscordButtonShowOutOfAMatchOpenTheLinkAndComeBack()
        {
            World.Host();
            Assert.Null(Title);
            Assert.Null(Icon);
            SceneManager.SetActiveSceneName("Menu");
            try
            {
                Engine.Step();
                Assert.NotNull(Title);
                // The embedded logo went through ImageConversion: the texture has the PNG's size.
                Assert.Equal(64, Icon.GetComponent<Image>().sprite.texture.width);

                Icon.GetComponent<Button>().onClick.Invoke();
                Assert.Equal(new[] { StartUpName.DiscordUrl }, Application.OpenedUrls);
                // No EventSystem: the fallback click on the icon opens it too.
                Mouse.current.Click(OnIcon);
                Engine.Step();
                Assert.Equal(2, Application.OpenedUrls.Count(u => u == StartUpName.DiscordUrl));

                Icon.GetComponent<IPointerEnterHandler>().OnPointerEnter(null);
                Engine.Run(0.2f);
                Assert.Equal(1.12f, Icon.transform.localScale.x, 3);

                Object.Destroy(Title);
                Object.Destroy(Icon.transform.parent.gameObject);
                Engine.Step();
                Engine.Step();
                Assert.NotNull(Title);
                Assert.NotNull(Icon);

                StartUpName.ShowTitleText.Value = false;
                Engine.Step();
                Assert.Null(Title);
                Assert.Null(Icon);
            }
            finally
            {
                SceneManager.SetActiveSceneName(Match.Scene);
                Application.OpenedUrls.Clear();
            }
        }

        [Fact]
        public void FallbackClickOnlyWithoutEventSystemOnTheShownIconAndHoverResetsWhenHidden()
        {
            World.Host();
            SceneManager.SetActiveSceneName("Menu");
            var events = new GameObject("EventSystem");
            try
            {
                Engine.Step();
                // A click beside the icon opens nothing.
                Mouse.current.Click(OnIcon + new Vector2(120f, 0f));
                Engine.Step();
                // With an EventSystem the Button handles the click; the fallback would open it twice.
                events.AddComponent<EventSystem>();
                Mouse.current.Click(OnIcon);
                Engine.Step();
                Object.Destroy(events);
                Engine.Step();
                Icon.GetComponent<IPointerEnterHandler>().OnPointerEnter(null);
                Engine.Run(0.2f);
                var icon = Icon;
                Assert.True(icon.transform.localScale.x > 1f);

                // In a match the button is hidden: no fallback click, and it comes back at normal size.
                SceneManager.SetActiveSceneName(Match.Scene);
                Engine.Step();
                Mouse.current.Click(OnIcon);
                Engine.Step();
                Assert.Empty(Application.OpenedUrls);
                Assert.Equal(1f, icon.transform.localScale.x);
            }
            finally
            {
                if (events) Object.Destroy(events);
                SceneManager.SetActiveSceneName(Match.Scene);
                Application.OpenedUrls.Clear();
            }
        }
    }
}
