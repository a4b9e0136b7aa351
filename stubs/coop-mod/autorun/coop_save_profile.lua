-- Stand-in for the co-op mod's entry script, written for this project (see coop_controller.lua).

--[==[
  Routes the game's saves as the launcher asks.
]==]
local path = "reframework/data/dd2gether/save_session.json"
log.info("save routing from " .. path)
