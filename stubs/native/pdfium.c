/* Stands in for pdfium.dll, the native PDF engine that PdfiumViewer loads: the add-in only preloads the
   file from the x64/x86 folder beside itself (kernel32 LoadLibrary). The PdfiumViewer stand-in renders
   with poppler-utils and calls nothing here. */
int pdfium_stand_in;
