-- Stand-in for the Lua socket library the co-op scripts load, written for this project: the real
-- library runs inside the game, which can't run here.
local core = require("socket.core")

local socket = {}
socket._VERSION = "stand-in"   -- "not the real library"

return socket
