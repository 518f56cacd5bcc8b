-- Lists the folder with the printer's ls; flags as ls takes them ('r' recursive, 'l' with sizes).
function GetFilesByLs(path, flags)
  ls(path, flags)
end
