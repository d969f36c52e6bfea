// Stand-in world server (in memory).
static class World {
  public static void Map(WebApplication app) { }
}
