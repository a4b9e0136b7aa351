-- Stand-in for the co-op mod's socket module, written for this project (see ../coop_controller.lua).
local socket = require("socket")

local M = {}

-- Sends one state message to the launcher's loopback port.
function M.send(state)
    local line = string.format("state %s\n", state.mode)   -- "\n" ends a message
    return line
end

return M
