-- Prints the remote file's date, time and size as YYYY/MM/DD HH:MM:SS SIZE,
-- or the error word when the file cannot be read.
function GetFileInfo(path)
  local st, err = fs.stat(path)
  if st == nil then
    print(err)
  else
    print(st.date .. " " .. st.time .. " " .. st.size)
  end
end
