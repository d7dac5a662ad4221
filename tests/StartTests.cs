using KartRacing;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using TalmeLix;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsMainMenuAndPlaysOpus24()
        {
            TestGame game = TestGame.Start();
            game.Frame(true);

            Assert.Equal(StateManager.States.MAIN_MENU, StateManager.Get().State);
            Assert.Equal("MainMenu", StateManager.Get().CurrentMenu.Name);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }
    }
}
