namespace StandIns { public static class UpdateServer { public static void Start(int port, string folder) { } } }
