Servers = {
  Zensarel = "127.0.0.1:7171:1098",
}
