// Stand-in for the LMU SDK header InternalsPlugin.hpp (not the game's file): the reader checks its SHA-256 only.
