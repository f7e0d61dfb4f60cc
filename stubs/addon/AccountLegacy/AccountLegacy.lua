-- Sample addon file published by stubs/update-server.
local frame = CreateFrame("Frame")
frame:RegisterEvent("PLAYER_LOGIN")
frame:SetScript("OnEvent", function()
    print("AccountLegacy 1.1.0 loaded.")
end)
