namespace StandIns { public static class SpeedServer { public static void Start(int port) { } } }
