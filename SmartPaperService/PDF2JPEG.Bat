@echo off
rem Page %3 to %4 of the PDF %2 as the PNG image %1, with Ghostscript
gswin64c -q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=png16m -r72 -dFirstPage=%3 -dLastPage=%4 -sOutputFile=%1 %2
