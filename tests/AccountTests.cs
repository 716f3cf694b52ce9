using Xunit;

namespace Tests
{
    /// <summary>Account jobs, run as a player would through the host against the server and the web API stand-in.</summary>
    [Collection("game")]
    public class AccountTests
    {
        readonly GameServer game;
        public AccountTests(GameServer game) { this.game = game; }

        [Fact]
        public void RegisterThenLogInReachesCharacterSelection()
        {
            using Proc c = game.Client();
            string name = GameServer.NewName();
            c.Register(name, name + "@example.org", "secret12", "secret12");
            c.Shows("/Menu principal/Inscription", "Inscription réussie.");
            c.Login(name, "wrong12");
            c.Shows("/Menu principal", "Identifiants incorrects");
            c.Login(name, "secret12");
            c.WaitFor("scene: selection du personnage");
        }

        [Fact]
        public void PlayingACharacterEntersTheMap()
        {
            using Proc c = game.Player(GameServer.NewName());
            game.Server.WaitFor("registering player");
        }
    }
}
