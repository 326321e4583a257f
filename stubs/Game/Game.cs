public class GameStub {}
