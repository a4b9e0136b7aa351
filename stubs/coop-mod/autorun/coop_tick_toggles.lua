-- Stand-in for the co-op mod's entry script, written for this project (see coop_controller.lua).

local toggles = { "pause", 'time',   "weather" }

for _, name in ipairs(toggles) do
    log.info("tick toggle: " .. name)  -- logged once
end
