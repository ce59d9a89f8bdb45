// Stand-in for the LMU SDK header SharedMemoryInterface.hpp (not the game's file): the reader checks its SHA-256 only.
