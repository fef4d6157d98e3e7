// Stand-in for Windows' dbghelp.dll and kernel32.dll, so that src/Program.cs runs on Linux: the six
// functions it imports, with the PDB work handed to LLVM's native PDB reader.
#include <cerrno>
#include <cstring>
#include <memory>
#include <string>
#include "llvm/DebugInfo/PDB/IPDBLineNumber.h"
#include "llvm/DebugInfo/PDB/IPDBRawSymbol.h"
#include "llvm/DebugInfo/PDB/IPDBSession.h"
#include "llvm/DebugInfo/PDB/IPDBSourceFile.h"
#include "llvm/DebugInfo/PDB/PDB.h"
#include "llvm/DebugInfo/PDB/PDBSymbol.h"
#include "llvm/Object/COFF.h"
#include "llvm/Support/ConvertUTF.h"
#include "llvm/Support/FileSystem.h"
#include "llvm/Support/Path.h"

using namespace llvm;

// Win32 error codes, handed back through errno, where .NET reads the last error.
enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_PARAMETER = 87, ERROR_BAD_EXE_FORMAT = 193, ERROR_INVALID_ADDRESS = 487 };
const uint32_t SYMOPT_LOAD_LINES = 0x10;

struct SYMBOL_INFO {
  uint32_t SizeOfStruct, TypeIndex;
  uint64_t Reserved1, Reserved2;
  uint32_t Index, Size;
  uint64_t ModBase;
  uint32_t Flags;
  uint64_t Value, Address;
  uint32_t Register, Scope, Tag, NameLen, MaxNameLen;
  char Name[1];
};

struct IMAGEHLP_LINE64 {
  uint32_t SizeOfStruct;
  void *Key;
  uint32_t LineNumber;
  const char *FileName;
  uint64_t Address;
};

static uint32_t options, initOptions;
static std::string searchPath, lineFile;
static std::unique_ptr<pdb::IPDBSession> session;
static uint64_t moduleBase;

static std::string utf8(const char16_t *s) {
  std::string out;
  if (s) convertUTF16ToUTF8String(ArrayRef<UTF16>((const UTF16 *)s, std::char_traits<char16_t>::length(s)), out);
  return out;
}

static int fail(int code) {
  errno = code;
  return 0;
}

// The PDB's file name from the image's debug directory, looked for on the search path first.
static std::string findPdb(const object::COFFObjectFile &coff) {
  const codeview::DebugInfo *info;
  StringRef named;
  if (errorToBool(coff.getDebugPDBInfo(info, named)) || named.empty()) return "";
  SmallVector<StringRef, 4> dirs;
  StringRef(searchPath).split(dirs, ';', -1, false);
  for (StringRef dir : dirs) {
    SmallString<256> path(dir);
    sys::path::append(path, sys::path::filename(named, sys::path::Style::windows));
    if (sys::fs::exists(path)) return std::string(path);
  }
  return sys::fs::exists(named) ? named.str() : "";
}

extern "C" {
void *GetCurrentProcess() { return (void *)-1; }

uint32_t SymSetOptions(uint32_t o) { return options = o; }

int SymInitializeW(void *, const char16_t *path, int) {
  searchPath = utf8(path);
  initOptions = options;
  return 1;
}

uint64_t SymLoadModuleExW(void *, void *, const char16_t *image, const char16_t *, uint64_t base, uint32_t, void *, uint32_t) {
  auto bin = object::createBinary(utf8(image));
  if (!bin) return fail(errorToErrorCode(bin.takeError()) == std::errc::no_such_file_or_directory ? ERROR_FILE_NOT_FOUND : ERROR_BAD_EXE_FORMAT);
  auto *coff = dyn_cast<object::COFFObjectFile>(bin->getBinary());
  if (!coff) return fail(ERROR_BAD_EXE_FORMAT);
  // Without its PDB the module still loads, as in DbgHelp; lookups in it then find nothing.
  std::string pdbPath = findPdb(*coff);
  session.reset();
  if (!pdbPath.empty() && !errorToBool(pdb::loadDataForPDB(pdb::PDB_ReaderType::Native, pdbPath, session)))
    session->setLoadAddress(base);
  return moduleBase = base;
}

int SymFromAddr(void *, uint64_t addr, uint64_t *disp, SYMBOL_INFO *si) {
  if (si->SizeOfStruct != sizeof(SYMBOL_INFO)) return fail(ERROR_INVALID_PARAMETER);
  auto fn = session ? session->findSymbolByAddress(addr, pdb::PDB_SymType::Function) : nullptr;
  if (!fn) return fail(ERROR_INVALID_ADDRESS);
  const pdb::IPDBRawSymbol &sym = fn->getRawSymbol();
  std::string name = sym.getName();
  si->NameLen = std::min<size_t>(name.size(), si->MaxNameLen - 1);
  memcpy(si->Name, name.data(), si->NameLen);
  si->Name[si->NameLen] = 0;
  si->Address = sym.getVirtualAddress();
  si->Size = sym.getLength();
  si->ModBase = moduleBase;
  *disp = addr - si->Address;
  return 1;
}

int SymGetLineFromAddr64(void *, uint64_t addr, uint32_t *disp, IMAGEHLP_LINE64 *line) {
  // Line data is read only when SYMOPT_LOAD_LINES was in force at SymInitializeW.
  auto lines = session && (initOptions & SYMOPT_LOAD_LINES) ? session->findLineNumbersByAddress(addr, 1) : nullptr;
  auto found = lines ? lines->getNext() : nullptr;
  if (!found) return fail(ERROR_INVALID_ADDRESS);
  auto file = session->getSourceFileById(found->getSourceFileId());
  lineFile = file ? file->getFileName() : "";
  line->LineNumber = found->getLineNumber();
  line->Address = found->getVirtualAddress();
  line->FileName = lineFile.c_str();
  *disp = addr - line->Address;
  return 1;
}
}
