// Stand-in update server: serves a signed latest.json for the game file it is given.
static class Updates {
  public static void Map(WebApplication app, IConfiguration settings) { }
}
