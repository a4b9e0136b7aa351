-- Stand-in for the co-op mod's entry script, written for this project: the real mod runs inside
-- the game, which can't run here (the game stand-in in stubs/DD2 plays its part). These few lines
-- only give the payload's Lua stripper comments, blank space and strings to work on.
local net = require("coop.net")

--[[ The controller connects to the launcher and reports the player's state. ]]
local state = { mode = "host", note = "-- not a comment", tag = [[ kept as written ]] }

re.on_frame(function()
    net.send(state)   -- once a frame
end)
